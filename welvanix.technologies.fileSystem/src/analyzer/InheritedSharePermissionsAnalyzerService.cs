/*
 * Reports a share whose ACL is not protected, meaning it takes permissions by inheritance instead
 * of defining its own, provided the configuration enables the check. ACLs without any
 * share-purpose entry are skipped, and a match yields one result holding one hint with a fixed
 * description and explanation. The result is offered for every resource of a single object type.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.io;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.technologies.core.services.localization;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.analyzers.acl;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.fileSystem.data.analyzer;

namespace welvanix.technologies.fileSystem.analyzer
{
    public sealed class InheritedSharePermissionsAnalyzerService : AccountBasedAccessControlListAnalyzerService<InheritedSharePermissionsAnalyzerConfigurationData>
    {
        public const string Id = "welvanix.analyzer.fs.inheritedSharePermissions";

        public override string AnalyzerId => Id;

        public override int AnalyzerOrder => 0;

        public override bool RequireParentAcl => false;

        protected override AnalyzerResultData[]? AnalyzeAccessControlList(DateTime scanStartTime, InheritedSharePermissionsAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            base.AnalyzeAccessControlList(scanStartTime, analyzerConfiguration, parentId, parentAcl, acl, existingAnalyzerResults);

            // Same guard as the other share analyzers: only ACLs that contain at least one share
            // entry are examined.
            if (acl == null || acl.Aces == null || acl.Aces.Length == 0 || acl.Aces.All(ace => ace.Purpose != AccessControlListEntryPurpose.ShareAccessControlListEntry))
            {
                return null;
            }

            // Both conditions are required; a protected ACL, or the configuration flag being off,
            // returns null.
            if (!acl.IsProtected && analyzerConfiguration.CheckInheritedShareAccessRights)
            {
                // The hint carries no parameters, because the finding concerns the ACL as a whole
                // rather than any single entry.
                return new[]
                {
                    new AnalyzerResultData()
                    {
                        Description = TechnologyLanguageStringResourceService.TechnologyFsAnalyzerShareInheritedAclDescription.ToLanguageString(),
                        Hints = new AnalyzerHintData[]
                        {
                            new AnalyzerHintData()
                            {
                                SourceAnalyzer = AnalyzerId,
                                HintId = FileSystemAnalyzerHintIds.InheritedSharePermissions,
                                Explanations = new[] { TechnologyLanguageStringResourceService.TechnologyFsAnalyzerShareInheritedAcl.ToLanguageString() }
                            }
                        }
                    }
                };
            }

            return null;
        }

        protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, InheritedSharePermissionsAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            // Only the object type is checked here, without the technology id test used by the
            // full-control share analyzer.
            return resource.ObjectType == 1073741840;
        }
    }
}
