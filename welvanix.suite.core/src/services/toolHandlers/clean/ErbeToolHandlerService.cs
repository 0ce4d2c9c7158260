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
	/// Service that handles the ERBE tool's requests, validations and execution.
	/// </summary>
	public sealed class ErbeToolHandlerService : ToolHandlerService<ErbeToolConfigurationData>
	{
		/// <summary>
		/// Gets the ERBE's id.
		/// </summary>
		/// <value>ERBE's id.</value>
		public override string ToolId => "welvanix.clean.erbe";

		/// <summary>
		/// Builds a tool configuration based on the command line parameters. 
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <returns>Tool configuration or null</returns>
		public override object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition)
		{
			// Only the uri is read from the command line; entry point ids and account credentials
			// are left unset, so the run scans the single location the uri names.
			return new ErbeToolConfigurationData()
			{
				Uri = commandLine.GetParameterValue("uri", null)
			};
		}

		/// <summary>
		/// Validates the tool configuration.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <param name="toolConfiguration">Tool configuration</param>
		/// <returns>Tool configuration validation result</returns>
		protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, ErbeToolConfigurationData toolConfiguration)
		{
			// Both checks always run and report, so every parameter problem is reported together
			// rather than stopping at the first failure.
			List<ToolConfigurationParameterValidationResultData> validationResults = new List<ToolConfigurationParameterValidationResultData>
			{
				ValidateAutomatedReviewAndModification(toolConfiguration),
				ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri)
			};

			// Credentials are optional; they are checked only when either one is given, so giving
			// just a name or just a password still reports the missing half.
			if (toolConfiguration.AccountName != null || toolConfiguration.AccountPassword != null)
			{
				validationResults.Add(ValidateAccountName("welvanix.resource.entryPoint.accountName", toolConfiguration.AccountName));
				validationResults.Add(ValidateAccountPassword("welvanix.resource.entryPoint.accountPassword", toolConfiguration.AccountPassword));
			}

			// HasErrors is true as soon as any single parameter result carries an error.
			return new ToolConfigurationValidationResultData
			{
				HasErrors = validationResults.Any(tcpvr => tcpvr.HasError),
				ParameterValidationsResults = validationResults.ToArray()
			};
		}

		/// <summary>
		/// Builds the tool's task pipeline context
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <param name="userId">User id to be the executor</param>
		/// <param name="toolConfiguration">Tool configuration</param>
		/// <returns>Tool task pipeline context</returns>
		protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId, ErbeToolConfigurationData toolConfiguration)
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
		protected override Dictionary<string, object> GetToolInputVariables(ToolDefinitionData toolDefinition, int userId, Dictionary<string, object> inputVariables, ErbeToolConfigurationData toolConfiguration)
		{
			// The base variables are computed from inputVariables before EntryPoints is added
			// below.
			Dictionary<string, object> dictionary = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);

			string host = null;
			PasswordData accountPassword = null;

			// Host and password are needed only when a uri is given instead of stored entry point
			// ids.
			if (toolConfiguration.ResourceEntryPointIds == null)
			{
				// A local drive path such as "D:\Data" (letter, colon, backslash, and no further
				// colon) is scanned on this machine, so the host is this machine's name.
				if (toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] == ':' && Char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] == '\\' && toolConfiguration.Uri.IndexOf(':', 3) < 0)
				{
					host = environment.HostName;
				}
				else
				{
					// Otherwise the first non-empty segment is taken as the host:
					// "\\srv01\share\dir" splits to ["srv01", "share", "dir"], giving "srv01". A
					// uri with no segments makes this index throw.
					var uriParts = toolConfiguration.Uri.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

					host = uriParts[0];
				}

				// The stored password is decrypted only when one is set; an empty or null password
				// leaves the entry point without one.
				accountPassword = string.IsNullOrEmpty(toolConfiguration.AccountPassword) ? null : new PasswordData(certificates, certificates.Decrypt(toolConfiguration.AccountPassword, 6).ToSecureString());
			}

			// Stored ids each become an entry point with an empty relative uri; with no ids, an
			// existing entry point for the host and uri is reused, and a new one is created only
			// when none is found.
			RelativeSystemEntryPointData[] entryPoints = toolConfiguration.ResourceEntryPointIds?.Select(id => new RelativeSystemEntryPointData { RelativeUri = string.Empty, SystemEntryPointId = id }).ToArray() ??
				new[]
				{
					GetSystemEntryPointId(2, host, toolConfiguration.Uri) ?? CreateFileSystemEntryPoint(host, toolConfiguration.Uri, toolConfiguration.AccountName, accountPassword)
				};

			// EntryPoints is added to inputVariables, not to the returned dictionary; adding it a
			// second time to the same dictionary throws.
			inputVariables.Add("EntryPoints", entryPoints);

			return dictionary;
		}
	}
}
