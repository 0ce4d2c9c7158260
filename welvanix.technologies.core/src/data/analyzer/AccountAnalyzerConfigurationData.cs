using welvanix.core.framework.data.security;
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace welvanix.technologies.core.data.analyzer
{
	/// <summary>
	/// Settings for the minimum access right check. IncludeIndirectAccessRights defaults to true,
	/// so a new instance also counts rights that are contained in the configured rights unless the
	/// flag is cleared.
	/// </summary>
	public sealed class MinimumAccountAccessRightAnalyzerConfigurationData : AnalyzerConfigurationData
	{

		/// <summary>
		/// Gets or sets whether the required access rights are not fully provided by the configured access rights.
		/// If configured access rights contain the required access rights adding this rights are conform.
		/// </summary>
		public bool IncludeIndirectAccessRights { get; set; } = true;

		/// <summary>
		/// Gets or sets a reference AccessControlEntryData for each technology that are required for conformity.
		/// </summary>
		public Dictionary<int, welvanix.core.framework.data.io.AccessControlListEntryData[]> TechnologyMinimumAces { get; set; }

		/// <summary>
		/// Gets or sets the configured access right category which specifies the level of required access rights.
		/// </summary>
		public int ConfiguredMinimumAccessRightCategoryId { get; set; }

		/// <summary>
		/// Gets or sets the configured entrypoint technology ids whose required access rights are verified.
		/// </summary>
		public int[] ConfiguredEntryPointTechnologyIds { get; set; }

		/// <summary>
		/// Gets or sets the conformity relevant configured access rights.
		/// </summary>
		public string[] ConfiguredMinimumAccountReferences { get; set; }

	}
	/// <summary>
	/// Settings for the direct user access right check. The account references are kept twice: once
	/// as configured strings and once as AccountReferenceData, and nothing here keeps the two in
	/// step.
	/// </summary>
	public sealed class DirectUserAccessRightAnalyzerConfigurationData : AnalyzerConfigurationData
	{
		/// <summary>
		/// Gets or sets whether the access rights with value 'Deny' are non conform.
		/// </summary>
		public bool IgnoreDenyAccessRights { get; set; }

		/// <summary>
		/// Gets or sets the configured account references whose access rights are conform.
		/// </summary>
		public string[] ConfiguredIgnoredAccountReferences { get; set; }

		/// <summary>
		/// Gets or sets the conformity relevant configured account references.
		/// </summary>
		public AccountReferenceData[] IgnoredAccountReferences { get; set; }
	}
	/// <summary>
	/// Settings for finding moved objects. The only option is the FindMovedFolder flag.
	/// </summary>
	public sealed class MovedObjectAnalyzerConfigurationData
	{
		/// <summary>
		/// Gets or sets whether the moved resource is a directory.
		/// </summary>
		public bool FindMovedFolder { get; set; }
	}
	/// <summary>
	/// Describes one resource analyzer. ResourcePropertyNames and both parameter definition arrays
	/// start empty, not null, so a new instance can be enumerated without a null check.
	/// TechnologyIds, ObjectTypes and Tests have no default and stay null until assigned.
	/// </summary>
	public sealed class ResourceAnalyzerConfigurationData
	{

		/// <summary>
		/// Gets or sets the resource analyzer identifier.
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// Gets or sets the identifier of the analyzer's input object type(<see cref="TechnologyData.AnalyzerInputDataTypes" />).
		/// </summary>
		public int InputDataType { get; set; }

		/// <summary>
		/// Gets or sets the relevant technologies identifier of the analyzer.
		/// </summary>
		public int[] TechnologyIds { get; set; }

		/// <summary>
		/// Gets or sets whether a parent resource is required for the analyzers checks.
		/// </summary>
		public bool ParentResourceRequired { get; set; }

		/// <summary>
		/// Gets or sets the replace pattern names of the <see cref="ResourceQuery" /> to read the analyzer relevant resource properties.
		/// </summary>
		public string[] ResourcePropertyNames { get; set; } = Array.Empty<string>();

		/// <summary>
		/// Gets or sets the analyzer relevant object types.
		/// </summary>
		public int[] ObjectTypes { get; set; }

		/// <summary>
		/// Gets or sets the query to read the analyzer relevant resources.
		/// </summary>
		public welvanix.core.framework.data.query.QueryData ResourceQuery { get; set; }

		/// <summary>
		/// Gets or sets the localized analyzer information.
		/// </summary>
		public AnalyzerInformationData Information { get; set; }

		/// <summary>
		/// Gets or sets the configured analyzer parameters.
		/// </summary>
		public welvanix.technologies.core.data.configuration.ParameterDefinitionData[] ConfigurationParameterDefinitions { get; set; } = Array.Empty<technologies.core.data.configuration.ParameterDefinitionData>();

		/// <summary>
		/// Gets or sets the configured analyzer parameter groups.
		/// </summary>
		public welvanix.technologies.core.data.configuration.ParameterGroupDefinitionData[] ConfigurationParameterGroupDefinitions { get; set; } = Array.Empty<technologies.core.data.configuration.ParameterGroupDefinitionData>();

		/// <summary>
		/// Gets or sets the tests of the analyzer.
		/// </summary>
		public ResourceAnalyzerTestConfigurationData[] Tests { get; set; }
	}
	/// <summary>
	/// One test of a resource analyzer. Hints and Actions start as empty arrays. Condition is a
	/// string even though the result type it names is an identifier.
	/// </summary>
	public sealed class ResourceAnalyzerTestConfigurationData
	{

		/// <summary>
		/// Gets or sets the result type identifier of a test execution.
		/// This property is ignored if the <see cref="ConditionScript" /> is defined and supports result type identifiers as return values.
		/// </summary>
		public string Condition { get; set; }

		/// <summary>
		/// Gets or sets the script execution configuration to determine the test result type.
		/// </summary>
		public welvanix.core.framework.data.scripting.ScriptExecutionConfigurationData ConditionScript { get; set; }

		/// <summary>
		/// Gets or sets the linq expression to reduce the resources of the analysis.
		/// </summary>
		public string Resources { get; set; }

		/// <summary>
		/// Gets or sets the hints associated with the test.
		/// </summary>
		public AnalyzerHintData[] Hints { get; set; } = Array.Empty<AnalyzerHintData>();

		/// <summary>
		/// Gets or sets the actions to modifying a resource associated with the test.
		/// </summary>
		public welvanix.technologies.core.data.modification.ModifyActionData[] Actions { get; set; } = Array.Empty<technologies.core.data.modification.ModifyActionData>();
	}

	/// <summary>
	/// Settings for the redundant access right check. The ignored accounts are kept both as
	/// resolved references and as configured strings.
	/// </summary>
	public sealed class RedundantAccountAccessRightAnalyzerConfigurationData : AnalyzerConfigurationData
	{

		/// <summary>
		/// Gets or sets the relevant direct and effective user references of the analysis.
		/// </summary>
		public AccountReferenceData[] IgnoredAccountReferences { get; set; }

		/// <summary>
		/// Gets or sets the configured direct and effective user references of the analysis.
		/// </summary>
		public string[] ConfiguredIgnoredAccountReferences { get; set; }
	}
	/// <summary>
	/// Settings for the unwanted accounts check. The references are kept both resolved and as
	/// configured strings.
	/// </summary>
	public sealed class UnwantedAccountsAnalyzerConfigurationData : AnalyzerConfigurationData
	{

		/// <summary>
		/// Gets or sets the relevant configured account references of the analysis.
		/// </summary>
		public AccountReferenceData[] UnwantedAccountReferences { get; set; }

		/// <summary>
		/// Gets or sets the configured references of group accounts.
		/// </summary>
		public string[] ConfiguredUnwantedAccountReferences { get; set; }
	}
	/// <summary>
	/// Per-technology account analysis settings. User, Group and Computer each hold their own array
	/// and default to null.
	/// </summary>
	public sealed class TechnologyAccountAnalysisConfigurationData
	{

		/// <summary>
		/// Gets or sets the relevant technology id.
		/// </summary>
		public int TechnologyId { get; set; }

		/// <summary>
		/// Gets or sets the user analysis configuration.
		/// </summary>
		public AccountAnalysisConfigurationData[] User { get; set; }

		/// <summary>
		/// Gets or sets the group analysis configuration.
		/// </summary>
		public AccountAnalysisConfigurationData[] Group { get; set; }

		/// <summary>
		/// Gets or sets the computer analysis configuration.
		/// </summary>
		public AccountAnalysisConfigurationData[] Computer { get; set; }
	}
	/// <summary>
	/// ReadTime picks which read of the accounts is checked. Its default is DateTime.MinValue.
	/// </summary>
	public sealed class AccountAnalyzerConfigurationData
	{

		/// <summary>
		/// Gets or sets the timestamp of the accounts to verify.
		/// </summary>
		public DateTime ReadTime { get; set; }
	}
	public sealed class AccountRelationAnalyzerConfigurationData
	{

		/// <summary>
		/// Gets or sets the timestamp of the relevant accounts.
		/// </summary>
		public DateTime ReadTime { get; set; }
	}
}
