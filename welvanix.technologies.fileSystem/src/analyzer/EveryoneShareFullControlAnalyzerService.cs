/*
 * Flags share permissions where an allow entry grants the full-control access right category to
 * any of three well-known SIDs, each check switched on by its own configuration flag. The analysis
 * first skips ACLs with no share entries, then resolves the accounts named in the ACL, looks up
 * the full-control category id once per instance, and tests every full-control share entry against
 * the enabled SIDs. A match can be direct, through the entry's own SID, or, when indirect checking
 * is on, through a group the entry's account is related to. All matching entries become hints in a
 * single result.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.io;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.technologies.core.services.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.analyzers;
using welvanix.technologies.core.analyzers.acl;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.fileSystem.data.analyzer;

namespace welvanix.technologies.fileSystem.analyzer
{
    public sealed class EveryoneShareFullControlAnalyzerService : AccountBasedAccessControlListAnalyzerService<EveryoneShareFullControlAnalyzerConfigurationData>
    {
        public const string Id = "welvanix.analyzer.fs.everyoneShareFullAccess";

        public override string AnalyzerId => Id;

        public override int AnalyzerOrder => 0;

        /// <summary>
        /// Only the resource's own ACL is examined, so no parent ACL needs to be loaded.
        /// </summary>
        public override bool RequireParentAcl => false;

        protected override AnalyzerResultData[]? AnalyzeAccessControlList(DateTime scanStartTime, EveryoneShareFullControlAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            base.AnalyzeAccessControlList(scanStartTime, analyzerConfiguration, parentId, parentAcl, acl, existingAnalyzerResults);

            // Null, empty, or ACLs without a single share-purpose entry produce no result, so only
            // share ACLs go on to the account lookups below.
            if (acl == null || acl.Aces == null || acl.Aces.Length == 0 || acl.Aces.All(ace => ace.Purpose != AccessControlListEntryPurpose.ShareAccessControlListEntry))
            {
                return null;
            }

            // Maps each account reference in the ACL to its resolved account;
            // checkAccountReference uses it only for the indirect check.
            var aclAccounts = GetAclAccounts(scanStartTime, acl);

            // The category id is resolved lazily and kept in the field; if no category named
            // "common.fullControl" exists it stays 0 and the lookup runs again on the next call.
            if (fullAccessCategoryId == 0)
            {
                fullAccessCategoryId = accessRightCategoryStorage.GetAccessRightCategories().FirstOrDefault(arc => arc.Name.Equals("common.fullControl"))?.Id ?? 0;
            }

            var hints = new List<AnalyzerHintData>();
            foreach (var ace in acl.Aces.Where(ace => isFullAccessAce(ace)))
            {
                // Only SID-typed allow entries are tested; deny entries and other reference types
                // never produce a hint.
                if (ace.AccountReference.Type == AccountReferenceTypes.SidType && ace.AccessType == AccessControlListEntryTypes.AllowType)
                {
                    // The three checks short-circuit, so an entry matching several SIDs still
                    // yields only one hint.
                    if ((analyzerConfiguration.CheckEveryoneShareFullAccess && checkAccountReference(scanStartTime, WellKnownAccountReferences.WellKnownSids[3], ace.AccountReference, analyzerConfiguration.CheckIndirectAccess, aclAccounts))
                     || (analyzerConfiguration.CheckAuthenticatedUsersShareFullAccess && checkAccountReference(scanStartTime, WellKnownAccountReferences.WellKnownSids[25], ace.AccountReference, analyzerConfiguration.CheckIndirectAccess, aclAccounts))
                     || (analyzerConfiguration.CheckDomainUsersShareFullAccess && checkAccountReference(scanStartTime, WellKnownAccountReferences.WellKnownSids[40], ace.AccountReference, analyzerConfiguration.CheckIndirectAccess, aclAccounts))
                        )
                    {
                        // The matching ACE is passed as the "ACE" hint parameter so consumers can
                        // identify the offending entry.
                        hints.Add(new AnalyzerHintData()
                        {
                            SourceAnalyzer = AnalyzerId,
                            HintId = FileSystemAnalyzerHintIds.EveryoneShareFullAccess,
                            Explanations = new[] { TechnologyLanguageStringResourceService.TechnologyFsAnalyzerShareEveryoneFullControlShare.ToLanguageString() },
                            HintParameters = new Dictionary<string, object>
                            {
                                { "ACE", ace },
                            }
                        });
                    }
                }
            }

            // All hints go into one result; with no hints the method returns null instead of an
            // empty array.
            if (hints.Count != 0)
            {
                return new AnalyzerResultData[]
                {
                    new AnalyzerResultData()
                    {
                        Description = TechnologyLanguageStringResourceService.TechnologyFsAnalyzerShareEveryoneFullControlShareDescription.ToLanguageString(),
                        Hints = hints.ToArray()
                    }
                };
            }

            return null;
        }

        /// <summary>
        /// Returns true when the ACE's account reference matches the well-known SID pattern
        /// directly, or, if indirect checking is enabled and the reference was resolved in
        /// aclAccounts, when any account in its member relations has a SID reference matching the
        /// pattern. Only one level of relations is followed: a group whose related account is
        /// itself a group containing the SID is not detected.
        /// </summary>
        private bool checkAccountReference(DateTime scanStartTime, WellKnownSidData wellKnown, AccountReferenceData aceAccountReference, bool checkIndirectAccess, Dictionary<AccountReferenceData, AccountData> aclAccounts)
        {
            if (wellKnown.Regex.IsMatch(aceAccountReference.Id))
            {
                return true;
            }

            if (checkIndirectAccess && aclAccounts.TryGetValue(aceAccountReference, out AccountData? account))
            {
                // Only SID-typed references of the related accounts are matched; other reference
                // types on those accounts are ignored.
                return accountCache.GetAccountsById(scanStartTime, account.MemberRelations.Select(mr => mr.RelatedAccountId).ToArray(), false).Any(memberAccount => memberAccount.AccountReferences.Any(memberAccountReference => memberAccountReference.Type == AccountReferenceTypes.SidType && wellKnown.Regex.IsMatch(memberAccountReference.Id)));
            }

            return false;
        }

        protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, EveryoneShareFullControlAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            // Results apply only to file system resources of object type 1073741840.
            return resource.TechnologyId == TechnologyIds.FileSystem && resource.ObjectType == 1073741840;
        }

        /// <summary>
        /// Cached per analyzer instance and written by AnalyzeAccessControlList before
        /// isFullAccessAce reads it.
        /// </summary>
        private int fullAccessCategoryId = 0;

        private bool isFullAccessAce(AccessControlListEntryData ace)
        {
            // An entry counts as full access only if it is a share entry and its category equals
            // the cached id.
            return ace.AccessRightCategoryId == fullAccessCategoryId && ace.Purpose == AccessControlListEntryPurpose.ShareAccessControlListEntry;
        }
    }
}
