/*
 * Reports one fixed finding for any ACL that holds at least one ACE with purpose 1. Whether that
 * finding applies to a given resource is decided separately by IsResultApplicableToResource. It
 * applies only when the configuration enables the check, the resource has one object type and
 * adminShareNameRegex does not match the resource's name.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.technologies.core.analyzers.acl;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.fileSystem.constants;
using welvanix.technologies.fileSystem.data.analyzer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static welvanix.core.framework.extensions.LanguageStringExtension;

namespace welvanix.technologies.fileSystem.analyzer
{
    public sealed class CustomShareAnalyzerService : AccessControlListAnalyzerService<CustomShareAnalyzerConfigurationData>
    {
        public const string Id = "welvanix.analyzer.fs.customShare";

        /// <summary>
        /// Case-insensitive, and each alternative is anchored on its own. It matches a single
        /// letter plus $ (C$, d$), ADMIN$, IPC$, PRINT$ and FAX$, and it matches NETLOGON and
        /// SYSVOL without a $. NETLOGON$ and C$X do not match.
        /// </summary>
        private readonly Regex adminShareNameRegex = new Regex(@"^[A-Z]\$$|^ADMIN\$$|^IPC\$$|^NETLOGON$|^SYSVOL$|^PRINT\$$|^FAX\$$", RegexOptions.IgnoreCase);

        public override string AnalyzerId => Id;

        public override int AnalyzerOrder => 0;

        public override bool RequireParentAcl => false;

        protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, CustomShareAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            // A null ACL, an empty ACL or an ACL without any purpose-1 ACE yields null, meaning no
            // result. One purpose-1 ACE among any others is enough.
            if (acl == null || acl.Aces == null || acl.Aces.Length == 0 || acl.Aces.All(ace => ace.Purpose != 1))
                return null;

            return new[]
                   {
                       new AnalyzerResultData
                       {
                           Description = 6242.ToLanguageString(),
                           Hints = new[]
                                   {
                                       new AnalyzerHintData
                                       {
                                           SourceAnalyzer = AnalyzerId,

                                           HintId = 1103,
                                           Explanations = new[]
                                                          {
                                                              6244.ToLanguageString()
                                                          }
                                       }
                                   }
                       }
                   };
        }

        protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, CustomShareAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            // All three conditions must hold, so nothing applies while the configuration flag is
            // off. A resource of this type named "Data" applies, while "c$" is excluded by the
            // regex.
            return analyzerConfiguration.CheckCustomShareExistence && resource.ObjectType == 1073741840 && !adminShareNameRegex.IsMatch(resource.Name);
        }
    }
}
