/*
 * Turns a Duke cleanup request into a validated configuration and pipeline input variables. It
 * targets a list of unwanted account references. The URI and the account list come from the
 * command line. Validation checks review settings, entry points and the account list, sharing one
 * list field across calls. Input building resolves the entry points from given ids or from the
 * URI, then passes the unwanted accounts on in an analyzer configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.suite.core.data;
using welvanix.suite.core.data.tools.clean;
using welvanix.technologies.core.data.analyzer;

namespace welvanix.suite.core.services.toolHandlers.clean
{
    public sealed class DukeToolHandlerService : ToolHandlerService<DukeToolConfigurationData>
    {
        public override string ToolId
        {
            get => "welvanix.clean.duke";
        }

        /// <summary>
        /// The same list instance is handed to every account-list validation on this handler, so
        /// its contents can carry over from one validation to the next.
        /// </summary>
        private readonly List<AccountReferenceData> lastValidatedSids = [];

        /// <summary>
        /// The "unwantedAccounts" value is split on commas and semicolons with empty entries
        /// dropped, so "a,b;;c" gives three references and a missing parameter gives an empty
        /// array.
        /// </summary>
        public override object GetToolConfigurationFromCommandLineParameters(data.ToolDefinitionData toolDefinition) =>
            new DukeToolConfigurationData
            {
                Uri = commandLine.GetParameterValue("uri", null),
                UnwantedAccountReferences = commandLine.GetParameterValue("unwantedAccounts", string.Empty).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries),
            };

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration(data.ToolDefinitionData toolDefinition, DukeToolConfigurationData toolConfiguration)
        {
            // The account-list check receives the unwanted references, the no-account-specified
            // message and the shared lastValidatedSids list.
            List<ToolConfigurationParameterValidationResultData> parameterValidationsResults = [
                ValidateAutomatedReviewAndModification(toolConfiguration),
                ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri),
                ValidateAccountReferenceList(null, null, "welvanix.unwantedAccounts", toolConfiguration.UnwantedAccountReferences,
                    [1, 2], false, 0,
                    SuiteLanguageStringResourceService.SuiteNoAccountReferenceSpecified, lastValidatedSids),
            ];
            // One failing parameter result is enough to mark the whole configuration as having
            // errors.
            return new ToolConfigurationValidationResultData
            {
                HasErrors = parameterValidationsResults.Any(tcpvr => tcpvr.HasError),
                ParameterValidationsResults = parameterValidationsResults.ToArray(),
            };
        }

        protected override data.ToolTaskPipelineContextData BuildTaskPipelineContext(data.ToolDefinitionData toolDefinition, int userId, DukeToolConfigurationData toolConfiguration)
        {
            // The pipeline gets an empty dictionary as the starting set of input variables.
            return new()
            {
                TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                InputVariables = GetToolInputVariables(toolDefinition, userId, new(), toolConfiguration),
            };
        }

        protected override Dictionary<string, object> GetToolInputVariables(data.ToolDefinitionData toolDefinition, int userId, Dictionary<string, object> inputVariables,
            DukeToolConfigurationData toolConfiguration)
        {
            Dictionary<string, object> toolInputVariables = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);
            string hostName = null;
            // A host name is needed only when no entry point ids are given. A path like "C:\data"
            // uses this machine's host name, and "\\server\share" uses "server".
            if (toolConfiguration.ResourceEntryPointIds is null)
            {
                if (toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] is ':'
                    && char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] is '\\' && toolConfiguration.Uri.IndexOf(':', 3) < 0)
                {
                    hostName = environment.HostName;
                }
                else
                {
                    hostName = toolConfiguration.Uri.Split(['\\'], StringSplitOptions.RemoveEmptyEntries)[0];
                }
            }
            var entryPoints = toolConfiguration.ResourceEntryPointIds?.Select(id => new technologies.core.data.scanner.RelativeSystemEntryPointData
            {
                RelativeUri = string.Empty,
                SystemEntryPointId = id,
            }).ToArray() ?? [
                GetSystemEntryPointId(2, hostName, toolConfiguration.Uri)
                    ?? CreateFileSystemEntryPoint(hostName, toolConfiguration.Uri, $"{environment.UserDomainName}\\{environment.UserName}")
            ];
            // Dictionary.Add throws on an existing key, so these keys must not already be in
            // inputVariables.
            inputVariables.Add("EntryPoints", entryPoints);
            // The analyzer receives the references exactly as configured, without the validation's
            // shared list.
            inputVariables.Add("UnwantedAccountsAnalyzerConfiguration", new UnwantedAccountsAnalyzerConfigurationData
            {
                ConfiguredUnwantedAccountReferences = toolConfiguration.UnwantedAccountReferences,
            });
            return toolInputVariables;
        }
    }
}
