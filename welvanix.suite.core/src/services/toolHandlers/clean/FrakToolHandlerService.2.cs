using System;
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;

using welvanix.suite.core.data;
using welvanix.suite.core.data.tools.clean;

using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.core.services.toolHandlers.clean
{
	/// <summary>
	/// Service that handles the FRAK tool's requests, validations and execution.
	/// </summary>
	public sealed class FrakToolHandlerService : ToolHandlerService<FrakToolConfigurationData>
	{
		/// <summary>
		/// Gets the FRAK's id.
		/// </summary>
		/// <value>FRAK's id.</value>
		public override string ToolId => "welvanix.clean.frak";

		/// <summary>
		/// Builds a tool configuration based on the command line parameters.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <returns>Tool configuration or NULL</returns>
		public override object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition)
		{
			// Only the uri is read; credentials and entry point ids stay unset.
			FrakToolConfigurationData toolConfiguration = new FrakToolConfigurationData();

			toolConfiguration.Uri = commandLine.GetParameterValue("uri", null);

			return toolConfiguration;
		}

		/// <summary>
		/// Validates the tool configuration.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <param name="toolConfiguration">Tool configuration</param>
		/// <returns>Tool configuration validation result</returns>
		protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, FrakToolConfigurationData toolConfiguration)
		{
			// Only the review setting and the entry points are checked; this tool has no account
			// or owner settings to validate.
			List<ToolConfigurationParameterValidationResultData> list = new List<ToolConfigurationParameterValidationResultData>();
			list.Add(ValidateAutomatedReviewAndModification(toolConfiguration));
			list.Add(ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri));

			List<ToolConfigurationParameterValidationResultData> list2 = list;
			return new ToolConfigurationValidationResultData
			{
				HasErrors = list2.Any((ToolConfigurationParameterValidationResultData tcpvr) => tcpvr.HasError),
				ParameterValidationsResults = list2.ToArray()
			};
		}

		/// <summary>
		/// Builds the tool's task pipeline context.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <param name="userId">User id to be the executor</param>
		/// <param name="toolConfiguration">FRAK tool configuration</param>
		/// <returns>Tool task pipeline context</returns>
		protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId, FrakToolConfigurationData toolConfiguration)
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
		protected override Dictionary<string, object> GetToolInputVariables(ToolDefinitionData toolDefinition, int userId, Dictionary<string, object> inputVariables, FrakToolConfigurationData toolConfiguration)
		{
			Dictionary<string, object> toolInputVariables = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);

			string host = null;
			PasswordData accountPassword = null;

			if (toolConfiguration.ResourceEntryPointIds == null)
			{
				// A drive-letter path with no further colon is scanned on the local host; any
				// other uri takes its first non-empty backslash-separated segment as the host.
				if (toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] == ':' && Char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] == '\\' && toolConfiguration.Uri.IndexOf(':', 3) < 0)
				{
					host = environment.HostName;
				}
				else
				{
					var uriParts = toolConfiguration.Uri.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

					host = uriParts[0];
				}

				// An empty or null stored password leaves the entry point without a password.
				accountPassword = string.IsNullOrEmpty(toolConfiguration.AccountPassword) ? null : new PasswordData(certificates, certificates.Decrypt(toolConfiguration.AccountPassword, 6).ToSecureString());
			}

			RelativeSystemEntryPointData[] entryPoints = toolConfiguration.ResourceEntryPointIds?.Select(id => new RelativeSystemEntryPointData { RelativeUri = string.Empty, SystemEntryPointId = id }).ToArray() ??
				new[]
				{
					GetSystemEntryPointId(2, host, toolConfiguration.Uri) ?? CreateFileSystemEntryPoint(host, toolConfiguration.Uri, toolConfiguration.AccountName, accountPassword)
				};

			// Unlike the other clean tools, EntryPoints is added to the returned dictionary, not
			// to inputVariables.
			toolInputVariables.Add("EntryPoints", entryPoints);
		
			return toolInputVariables;
		}
	}
}
