/*
 * Completes redundant-access-right analyzer configuration by turning configured ignored-account
 * references into account references of any kind.
 */
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.common;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.services.analysis;

namespace welvanix.technologies.core.analyzers.acl
{
    public class RedundantAccountAccessRightAnalyzerConfigurationHandlerService : AnalyzerConfigurationHandlerService<RedundantAccountAccessRightAnalyzerConfigurationData>
    {
        protected override string AnalyzerId => RedundantAccountAccessRightAnalyzerService.Id;

        protected override RedundantAccountAccessRightAnalyzerConfigurationData PrepareAnalyzerConfiguration(RedundantAccountAccessRightAnalyzerConfigurationData analyzerConfiguration)
        {
            // The base preparation runs first, and the list below is added to the configuration it
            // returns.
            analyzerConfiguration = base.PrepareAnalyzerConfiguration(analyzerConfiguration);
            
            // An existing IgnoredAccountReferences list is kept unchanged, and the list stays null
            // when nothing is configured.
            if ((analyzerConfiguration.IgnoredAccountReferences == null) && (analyzerConfiguration.ConfiguredIgnoredAccountReferences != null))
            {
                // AnyKind puts no restriction on the kind of account a reference may resolve to.
                analyzerConfiguration.IgnoredAccountReferences = BuildAccountReferences(analyzerConfiguration.ConfiguredIgnoredAccountReferences, AccountReferenceScope.AnyKind);
            }

            return analyzerConfiguration;
        }
    }
}
