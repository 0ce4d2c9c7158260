/*
 * Walks the resource tree from the top down and, for each resource, finds explicit allow entries
 * whose rights string equals a fixed modify value and whose hierarchy flags equal 3, skipping
 * accounts listed as ignored. For each such entry it proposes removing it and adding a copy whose
 * rights and access mask are replaced by a different fixed value. Depending on ReturnOnlyHints,
 * the proposals are returned either as hints or as modify actions that change the object ACL.
 * Every resource is eligible, at folder levels 0 through 99.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.io;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.services.analysis;
using welvanix.technologies.fileSystem.data.analyzer;
using welvanix.technologies.core.services.localization;

namespace welvanix.technologies.fileSystem.analyzer
{
    public sealed class RestrictedModifyResourceTreeAnalyzer : TopDownResourceTreeAnalyzer<RestrictedModifyAnalyzerConfigurationData>
    {
        public const string Id = "fs.restrictedModify";

        public override string AnalyzerId => Id;

        protected override AnalyzerResultData AnalyzeTopDownResource(ServiceManager serviceManager, RestrictedModifyAnalyzerConfigurationData analyzerConfiguration, ResourceData parentResource, ResourceData resource, ResourceAnalysisResultData resourceAnalysisResult)
        {
            // The ACL is dereferenced with the null-forgiving operator, so every resource passed
            // in must carry an ACL. Ignored references are compared with accountReferenceComparer,
            // not by reference identity.
            var modifyAces = resource.Acl!.Aces.Where(ace => !analyzerConfiguration.IgnoredAccountReferences.Contains(ace.AccountReference, accountReferenceComparer) && isModifyAce(ace)).ToList();

            // No matching entries means no result, not an empty one.
            if (modifyAces.Count == 0)
            {
                return null;
            }

            // Either hints or actions are produced, never both, and each contains one item per
            // matching ACE.
            if (ReturnOnlyHints(resource))
            {
                return new AnalyzerResultData()
                {
                    Description = TechnologyLanguageStringResourceService.TechnologyFsAnalyzerRestrictedModifyDescription.ToLanguageString(),
                    Hints = modifyAces.Select(modifyAce => new AnalyzerHintData()
                    {
                        SystemEntryPointId = resource.SystemEntryPointId,
                        TechnologyId = resource.TechnologyId,
                        SourceAnalyzer = Id,
                        ObjectUri = resource.Uri,
                        Explanations = new[] { TechnologyLanguageStringResourceService.TechnologyFsAnalyzerShareInheritedAcl.ToLanguageString(), TechnologyLanguageStringResourceService.TechnologyFsAnalyzerRestrictedModifyExplanation.ToLanguageString() },
                        HintId = FileSystemAnalyzerHintIds.RestrictedModify,
                        HintParameters = new Dictionary<string, object>()
                        {
                            { "ShareIsInherited", TechnologyLanguageStringResourceService.TechnologyFsAnalyzerShareInheritedAcl.ToLanguageString() },
                            { "AclRemoveAces", modifyAce },
                            {
                                "AclAddAces", new AccessControlListEntryData()
                                {
                                    AccountReference = modifyAce.AccountReference,
                                    AccessType = modifyAce.AccessType,
                                    Rights = 131583u.ToString(),
                                    AccessMask = 131583u.ToString(),
                                    IsInherited = false,
                                    HierarchyFlags = modifyAce.HierarchyFlags,
                                    ExtendedProperties = modifyAce.ExtendedProperties,
                                    Purpose = default,
                                }
                            }
                        }
                    }).ToArray()
                };
            }

            // Each action gets a fresh Guid, so two runs over the same ACL produce actions with
            // different ids.
            return new AnalyzerResultData()
            {
                Description = TechnologyLanguageStringResourceService.TechnologyFsAnalyzerRestrictedModifyDescription.ToLanguageString(),
                Actions = modifyAces.Select(modifyAce => new ModifyActionData()
                {
                    ModifyActionId = Guid.NewGuid(),
                    SystemEntryPointId = resource.SystemEntryPointId,
                    ClaimId = resource.ClaimId,
                    TechnologyId = resource.TechnologyId,
                    ActionId = ModifyActionIds.ChangeObjectAcl,
                    ChangedObjectUri = resource.Uri,
                    SourceAnalyzer = Id,
                    Explanations = new[] { TechnologyLanguageStringResourceService.TechnologyFsAnalyzerRestrictedModifyExplanation.ToLanguageString() },
                    ActionParameters = new[]
                    {
                        new ModifyActionParameterData()
                        {
                            // Both parameters hold one-element arrays, so applying an action
                            // removes and adds exactly one entry.
                            Name = "AclRemoveAces",
                            Value = new []{ modifyAce }
                        },
                        new ModifyActionParameterData()
                        {
                            Name = "AclAddAces",
                            Value = new []
                            {
                                new AccessControlListEntryData()
                                {
                                    // Built the same way as the replacement entry in the hint
                                    // path, so both paths propose the same change.
                                    AccountReference = modifyAce.AccountReference,
                                    AccessType = modifyAce.AccessType,
                                    Rights = 131583u.ToString(),
                                    AccessMask = 131583u.ToString(),
                                    IsInherited = false,
                                    HierarchyFlags = modifyAce.HierarchyFlags,
                                    ExtendedProperties = modifyAce.ExtendedProperties,
                                    Purpose = default,
                                }
                            }
                        }
                    }
                }).ToArray()
            };
        }

        protected override bool IsApplicable(ServiceManager serviceManager, RestrictedModifyAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            // All resources qualify; the filtering is done entirely by isModifyAce in
            // AnalyzeTopDownResource.
            return true;
        }

        /// <summary>
        /// Together with GetMaxFolderLevel this sets the folder depth range analysed, from 0 to 99.
        /// </summary>
        protected override int GetMinFolderLevel(ServiceManager serviceManager, RestrictedModifyAnalyzerConfigurationData analyzerConfiguration)
        {
            return 0;
        }

        protected override int GetMaxFolderLevel(ServiceManager serviceManager, RestrictedModifyAnalyzerConfigurationData analyzerConfiguration)
        {
            return 99;
        }

        private bool isModifyAce(AccessControlListEntryData ace)
        {
            // Rights is compared as a string, so only an exact "197055" matches. For example, an
            // explicit allow entry with that rights string and HierarchyFlags 3 qualifies, while
            // the same entry with IsInherited set, or with flags 2, does not.
            return ace.AccessType == AccessControlListEntryTypes.AllowType && ace.Rights == modifyRight && !ace.IsInherited && ace.HierarchyFlags == 3;
        }

        private readonly AccountReferenceEqualityComparer accountReferenceComparer = new AccountReferenceEqualityComparer();
        /// <summary>
        /// Stored as the decimal string of the value, matching the string form in which Rights is
        /// compared in isModifyAce.
        /// </summary>
        private readonly string modifyRight = 197055u.ToString();
    }
}
