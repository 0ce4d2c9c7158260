/*
 * Finishes this analyzer's configuration: after the base preparation, it builds
 * IgnoredAccountReferences from ConfiguredIgnoredAccountReferences, allowing only SID-type
 * references.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.services.analysis;
using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.analyzers.acl
{
	public sealed class DirectUserAccessRightAnalyzerConfigurationHandlerService : AnalyzerConfigurationHandlerService<DirectUserAccessRightAnalyzerConfigurationData>
	{
		protected override string AnalyzerId => "welvanix.analyzer.all.directUserAccessRight";

		protected override DirectUserAccessRightAnalyzerConfigurationData PrepareAnalyzerConfiguration(DirectUserAccessRightAnalyzerConfigurationData analyzerConfiguration)
		{
			analyzerConfiguration = base.PrepareAnalyzerConfiguration(analyzerConfiguration);

			// The list is built only when it is not already set, so preparing the same
			// configuration again keeps the existing list. When nothing is configured, the list
			// stays null.
			if(analyzerConfiguration.IgnoredAccountReferences == null && analyzerConfiguration.ConfiguredIgnoredAccountReferences != null)
			{
				analyzerConfiguration.IgnoredAccountReferences = this.BuildAccountReferences(analyzerConfiguration.ConfiguredIgnoredAccountReferences, new[] { AccountReferenceTypes.SidType });
			}
			return analyzerConfiguration;
		}
	}
}
