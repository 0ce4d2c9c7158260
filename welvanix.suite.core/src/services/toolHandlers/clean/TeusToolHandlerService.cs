/*
 * Handles the TEUS tool: it reads a configuration from the command line, validates it, and turns
 * it into pipeline input variables holding the entry points and the settings for the
 * unresolved-account analyzer. Validation and input building share the lastValidatedSid field.
 * ValidateToolConfiguration resolves the default owner and stores its id there, and
 * GetToolInputVariables later reads it as the new owner's id. For the owner id to reach the
 * pipeline, validation must run on the same instance before the pipeline context is built.
 */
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
	/// Service that handles the TEUS tool's requests, validations and execution.
	/// </summary>
	public sealed class TeusToolHandlerService : ToolHandlerService<TeusToolConfigurationData>
	{
		/// <summary>
		/// Id of the account that the last validation resolved for DefaultOwner. It is null when
		/// owner change is off, the owner is empty, or resolution failed.
		/// </summary>
		private string lastValidatedSid;

		/// <summary>
		/// Gets the TEUS's id.
		/// </summary>
		/// <value>TEUS's id.</value>
		public override string ToolId => "welvanix.clean.teus";

		/// <summary>
		/// Builds a tool configuration based on the command line parameters.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <returns>Tool configuration or NULL</returns>
		public override object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition)
		{
			// removeAces defaults to "true", and only a case-insensitive "True" enables it, so
			// "yes" gives false. The owner change is turned on just by a non-empty newOwner value,
			// which also becomes DefaultOwner.
			return new TeusToolConfigurationData
			{
				Uri = commandLine.GetParameterValue("uri", null),
				RemoveUnresolvedAceAccounts = commandLine.GetParameterValue("removeAces", "true").Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase),
				ChangeUnresolvedAclOwnerAccount = !string.IsNullOrEmpty(commandLine.GetParameterValue("newOwner", null)),
				DefaultOwner = commandLine.GetParameterValue("newOwner", null)
			};
		}

		/// <summary>
		/// Validates the tool configuration.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <param name="toolConfiguration">Tool configuration</param>
		/// <returns>Tool configuration validation result</returns>
		protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, TeusToolConfigurationData toolConfiguration)
		{
			// Each parameter gets one entry in this list. HasErrors at the end is true if any
			// entry reports an error.
			List<ToolConfigurationParameterValidationResultData> result = new List<ToolConfigurationParameterValidationResultData>
			{
				ValidateAutomatedReviewAndModification(toolConfiguration),
				ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri),
				new ToolConfigurationParameterValidationResultData("welvanix.removeUnresolvedAceAccounts", toolConfiguration.RemoveUnresolvedAceAccounts, false, null, false, null, false, null, false, null),
				new ToolConfigurationParameterValidationResultData("welvanix.changeUnresolvedAclOwnerAccount", toolConfiguration.ChangeUnresolvedAclOwnerAccount, false, null, false, null, false, null, false, null)
			};

			// Both credentials are checked as soon as either is given, so a password without a
			// name still has its null name validated.
			if (toolConfiguration.AccountName != null || toolConfiguration.AccountPassword != null)
			{
				result.Add(ValidateAccountName("welvanix.resource.entryPoint.accountName", toolConfiguration.AccountName));
				result.Add(ValidateAccountPassword("welvanix.resource.entryPoint.accountPassword", toolConfiguration.AccountPassword));
			}

			// Cleared first so an id resolved by an earlier validation cannot carry into a run
			// where the owner change is off or the owner is empty.
			lastValidatedSid = null;

			if (toolConfiguration.ChangeUnresolvedAclOwnerAccount)
			{
				// An owner change with no owner gets an entry with localized message 2018, and no
				// account lookup is made.
				if (string.IsNullOrEmpty(toolConfiguration.DefaultOwner))
				{
					result.Add(new ToolConfigurationParameterValidationResultData("welvanix.defaultOwner", toolConfiguration.DefaultOwner, 2018.ToLanguageString()));
				}
				else
				{
					// Looks the owner up against account types 1 and 2. On success the entry is
					// added without a message and the resolved Id is kept. On failure the entry
					// gets message 213 formatted with the failing reference id, and the id is
					// cleared.
					accountReferenceUtility.TestAccountReference(toolConfiguration.DefaultOwner, new int[] { 1, 2 }, false, false,
						accountReference =>
						{
							result.Add(new ToolConfigurationParameterValidationResultData("welvanix.defaultOwner", toolConfiguration.DefaultOwner, false, null, false, null, false, null, false, null));
							lastValidatedSid = accountReference.Id;
						},
						accountReferenceId =>
						{
							result.Add(new ToolConfigurationParameterValidationResultData("welvanix.defaultOwner", toolConfiguration.DefaultOwner, 213.ToLanguageString(accountReferenceId)));
							lastValidatedSid = null;
						});
				}
			}
			else
			{
				// Without an owner change, the owner value is still listed but not looked up.
				result.Add(new ToolConfigurationParameterValidationResultData("welvanix.defaultOwner", toolConfiguration.DefaultOwner, false, null, false, null, false, null, false, null));
			}

			return new ToolConfigurationValidationResultData
			{
				HasErrors = result.Any(tcpvr => tcpvr.HasError),
				ParameterValidationsResults = result.ToArray()
			};
		}

		/// <summary>
		/// Builds the tool's task pipeline context.
		/// </summary>
		/// <param name="toolDefinition">Tool definition</param>
		/// <param name="userId">User id to be the executor</param>
		/// <param name="toolConfiguration">Tool configuration</param>
		/// <returns>Tool task pipeline context</returns>
		protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId, TeusToolConfigurationData toolConfiguration)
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
		protected override Dictionary<string, object> GetToolInputVariables(ToolDefinitionData toolDefinition, int userId, Dictionary<string, object> inputVariables, TeusToolConfigurationData toolConfiguration)
		{
			Dictionary<string, object> toolInputVariables = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);

			string host = null;
			PasswordData accountPassword = null;

			if (toolConfiguration.ResourceEntryPointIds == null)
			{
				// A local drive path such as "C:\Data" (letter, colon, backslash, no later colon)
				// uses this machine's host name. Anything else, such as "\\srv\share\dir", is
				// split on backslashes with empty parts dropped, giving ["srv","share","dir"], so
				// the host is "srv".
				if (toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] == ':' && Char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] == '\\' && toolConfiguration.Uri.IndexOf(':', 3) < 0)
				{
					host = environment.HostName;
				}
				else
				{
					var uriParts = toolConfiguration.Uri.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

					host = uriParts[0];
				}

				// Credentials are only used for an entry point built from Uri. An empty or null
				// password leaves accountPassword null.
				accountPassword = string.IsNullOrEmpty(toolConfiguration.AccountPassword) ? null : new PasswordData(certificates, certificates.Decrypt(toolConfiguration.AccountPassword, 6).ToSecureString());
			}

			// Explicit entry point ids each become an entry point with an empty relative URI.
			// Otherwise a single entry point is used: an existing one found for this host and Uri,
			// or else a new file-system entry point with the given account.
			RelativeSystemEntryPointData[] entryPoints = toolConfiguration.ResourceEntryPointIds?.Select(id => new RelativeSystemEntryPointData { RelativeUri = string.Empty, SystemEntryPointId = id }).ToArray() ??
				new[]
				{
					GetSystemEntryPointId(2, host, toolConfiguration.Uri) ?? CreateFileSystemEntryPoint(host, toolConfiguration.Uri, toolConfiguration.AccountName, accountPassword)
				};

			inputVariables.Add("EntryPoints", entryPoints);

			// NewOwner is built even when owner change is off; its Id is then null and its Type is
			// always 1.
			inputVariables.Add("UnresolvedAccountReferenceAnalyzerConfiguration", new UnresolvedAccountReferenceAnalyzerConfigurationData
			{
				NewOwner = new AccountReferenceData { Id = lastValidatedSid, Type = 1 },
				RemoveAces = toolConfiguration.RemoveUnresolvedAceAccounts,
				ReplaceOwners = toolConfiguration.ChangeUnresolvedAclOwnerAccount,
				ModifyChildrenOwner = toolConfiguration.ModifyChildrenOwner,
				ModifyDocumentsOwner = toolConfiguration.ModifyDocumentsOwner
			});

			return toolInputVariables;
		}
	}
}
