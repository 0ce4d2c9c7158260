/*
 * Completes owner analyzer configuration by turning configured allowed-owner references into
 * account references, with no restriction on account kind.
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
    public sealed class OwnerAnalyzerConfigurationHandlerService : AnalyzerConfigurationHandlerService<OwnerAnalyzerConfigurationData>
    {
        protected override string AnalyzerId => OwnerAnalyzerService.Id;

        protected override OwnerAnalyzerConfigurationData PrepareAnalyzerConfiguration(OwnerAnalyzerConfigurationData analyzerConfiguration)
        {
            // The base preparation runs first, so the check below sees the configuration it
            // returns.
            analyzerConfiguration = base.PrepareAnalyzerConfiguration(analyzerConfiguration);
            
            // Builds the list only when none exists yet, so calling this again keeps the built
            // list, and with nothing configured the list stays null.
            if ((analyzerConfiguration.AllowedOwnerAccountReferences == null) && (analyzerConfiguration.ConfiguredAllowedOwnerAccountReferences != null))
            {
                analyzerConfiguration.AllowedOwnerAccountReferences = BuildAccountReferences(analyzerConfiguration.ConfiguredAllowedOwnerAccountReferences, AccountReferenceScope.AnyKind);
            }

            return analyzerConfiguration;
        }
    }
}
