/*
 * Completes unwanted-accounts analyzer configuration by building account references, of any kind,
 * from the configured unwanted-account references.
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
    public sealed class UnwantedAccountsAnalyzerConfigurationHandlerService : AnalyzerConfigurationHandlerService<UnwantedAccountsAnalyzerConfigurationData>
    {
        protected override string AnalyzerId => UnwantedAccountsAnalyzerService.Id;

        protected override UnwantedAccountsAnalyzerConfigurationData PrepareAnalyzerConfiguration(UnwantedAccountsAnalyzerConfigurationData analyzerConfiguration)
        {
            // The base preparation is applied first; the unwanted-account step then works on the
            // configuration it returns.
            analyzerConfiguration = base.PrepareAnalyzerConfiguration(analyzerConfiguration);
            
            // Keeps an already built list; with nothing configured the list stays null, and the
            // analyzer then finds no unwanted account.
            if ((analyzerConfiguration.UnwantedAccountReferences == null) && (analyzerConfiguration.ConfiguredUnwantedAccountReferences != null))
            {
                // AnyKind lets each configured reference resolve to an account of any kind.
                analyzerConfiguration.UnwantedAccountReferences = BuildAccountReferences(analyzerConfiguration.ConfiguredUnwantedAccountReferences, AccountReferenceScope.AnyKind);
            }

            // The same instance that was passed in and prepared is returned.
            return analyzerConfiguration;
        }
    }
}
