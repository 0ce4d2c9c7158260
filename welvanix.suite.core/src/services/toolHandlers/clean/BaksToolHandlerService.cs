using System;
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;

using welvanix.suite.core.data;
using welvanix.suite.core.data.tools.clean;

using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.core.services.toolHandlers.clean
{
	/// <summary>
	/// Service that handles the BAKS tool's requests, validations and execution.
	/// </summary>
	public sealed class BaksToolHandlerService : ToolHandlerService<BaksToolConfigurationData>
	{
		// shared data
		private readonly List<AccountReferenceData> lastValidatedSids = new List<AccountReferenceData>();

		/// <summary>
		/// Gets the BAKS's id.
		/// </summary>
		/// <value>BAKS's id.</value>
		public override string ToolId => "welvanix.clean.baks";

		/// <summary>
		/// Builds a tool configuration based on the command line parameters.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <returns>Tool configuration or NULL</returns>
		public override object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition)
		{
			// Unlike the other tools, this tool also reads a list of allowed owners from the
			// command line.
			BaksToolConfigurationData toolConfiguration = new BaksToolConfigurationData();

			toolConfiguration.Uri = commandLine.GetParameterValue("uri", null);

			// Owners may be separated by commas or semicolons, and empty entries are dropped:
			// "a;;b,c" gives ["a","b","c"]. A missing allowedOwner value leaves the list
			// null.
			toolConfiguration.AllowedOwnerAccountReferences = commandLine.GetParameterValue("allowedOwner", null)?.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

			return toolConfiguration;
		}

		/// <summary>
		/// Validates the tool configuration.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <param name="toolConfiguration">Tool configuration</param>
		/// <returns>Tool configuration validation result</returns>
		protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, BaksToolConfigurationData toolConfiguration)
		{
			List<ToolConfigurationParameterValidationResultData> list = new List<ToolConfigurationParameterValidationResultData>();
			list.Add(ValidateAutomatedReviewAndModification(toolConfiguration));
			list.Add(ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri));
			// A default owner is required. When one is given, it is checked together with the
			// allowed owner list, and the resolved accounts are collected in lastValidatedSids.
			list.Add((string.IsNullOrEmpty(toolConfiguration.DefaultOwner) ?
				new ToolConfigurationParameterValidationResultData("welvanix.defaultOwner", toolConfiguration.DefaultOwner, 2018.ToLanguageString()) :
                ValidateAccountReferenceList("welvanix.defaultOwner", toolConfiguration.DefaultOwner, "welvanix.allowedOwner", toolConfiguration.AllowedOwnerAccountReferences, new int[] { 1, 2 }, true, 213, 220, lastValidatedSids)));

			return new ToolConfigurationValidationResultData
			{
				HasErrors = list.Any((ToolConfigurationParameterValidationResultData tcpvr) => tcpvr.HasError),
				ParameterValidationsResults = list.ToArray()
			};
		}

		/// <summary>
		/// Builds the tool's task pipeline context.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <param name="userId">User id to be the executor</param>
		/// <param name="toolConfiguration">Tool configuration</param>
		/// <returns>Tool task pipeline context</returns>
		protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId, BaksToolConfigurationData toolConfiguration)
		{
			return new ToolTaskPipelineContextData
			{
				TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
				InputVariables = GetToolInputVariables(toolDefinition, userId, new Dictionary<string, object>(), toolConfiguration)
			};
		}

		/// <summary>
		/// Gets the tool input variables dictionary.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <param name="userId">User id to be the executor</param>
		/// <param name="inputVariables">Definition input variables</param>
		/// <param name="toolConfiguration">Tool configuration</param>
		/// <returns>Effective input variables</returns>
		protected override Dictionary<string, object> GetToolInputVariables(ToolDefinitionData toolDefinition, int userId, Dictionary<string, object> inputVariables, BaksToolConfigurationData toolConfiguration)
		{
			Dictionary<string, object> toolInputVariables = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);
			string host = null;

			if (toolConfiguration.ResourceEntryPointIds == null)
			{
				// A drive path such as "C:\x" runs against the local host; any other uri takes its
				// first backslash-separated segment as the host.
				if (toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] == ':' && Char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] == '\\' && toolConfiguration.Uri.IndexOf(':', 3) < 0)
				{
					host = environment.HostName;
				}
				else
				{
					var uriParts = toolConfiguration.Uri.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
					
					host = uriParts[0];
				}
			}

			RelativeSystemEntryPointData[] entryPoints = toolConfiguration.ResourceEntryPointIds?.Select(id => new RelativeSystemEntryPointData { RelativeUri = string.Empty, SystemEntryPointId = id }).ToArray() ??
				new[]
				{
					GetSystemEntryPointId(2, host, toolConfiguration.Uri) ?? CreateFileSystemEntryPoint(host, toolConfiguration.Uri, environment.UserDomainName + "\\" + environment.UserName, null)
				};

			inputVariables.Add("EntryPoints", entryPoints);

			// The default owner is always added to the allowed owners, and Distinct removes
			// duplicates: ["a","b"] with default "a" gives ["a","b"]. A null allowed list is
			// treated as empty.
			inputVariables.Add("OwnerAnalyzerConfigurationData", new OwnerAnalyzerConfigurationData
			{
				ConfiguredAllowedOwnerAccountReferences = (toolConfiguration.AllowedOwnerAccountReferences ?? Array.Empty<string>()).Add(toolConfiguration.DefaultOwner).Distinct().ToArray()
			});
			
			return toolInputVariables;
		}
	}
}
