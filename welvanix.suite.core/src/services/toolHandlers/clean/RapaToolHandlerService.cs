/*
 * Validates the "welvanix.clean.rapa" tool's settings and builds its task pipeline input, with
 * ignored account references as the tool-specific part. The configuration comes from command-line
 * parameters or is supplied by the caller, then is checked parameter by parameter. The list kept
 * on the handler is the link between steps. It is handed to the account reference check during
 * validation and later copied into the redundant-access analyzer configuration. Pipeline building
 * therefore depends on what the most recent validation on this instance left in that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.configuration;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.suite.core.data;
using welvanix.suite.core.data.tools.clean;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.core.services.toolHandlers.clean
{
    /// <summary>
    /// Handler for the "welvanix.clean.rapa" tool, which has ignored account references.
    /// </summary>
    public sealed class RapaToolHandlerService : ToolHandlerService<RapaToolConfigurationData>
    {
        /// <summary>
        /// Shared between validation and input building on the same instance. GetToolInputVariables
        /// copies whatever it holds at that moment, not the configured strings.
        /// </summary>
        private readonly List<AccountReferenceData> lastValidatedSids = new List<AccountReferenceData> ();

        public override string ToolId => "welvanix.clean.rapa";

        public override object GetToolConfigurationFromCommandLineParameters (ToolDefinitionData toolDefinition)
        {
            // The "allowedOwner" value is split on ',' or ';' with empty parts dropped, so "x;;y,"
            // gives ["x","y"]. An absent parameter yields an empty array, and an absent URI stays
            // null.
            return new RapaToolConfigurationData
                   {
                       Uri = this.commandLine.GetParameterValue ("uri", null),
                       IgnoredDirectAccountAccountReferences = this.commandLine.GetParameterValue ("allowedOwner", String.Empty)
                                                           .Split ([',', ';'], StringSplitOptions.RemoveEmptyEntries)
                   };
        }

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration (ToolDefinitionData toolDefinition,
                                                                                            RapaToolConfigurationData toolConfiguration)
        {
            // Three results in fixed order; the account reference check accepts SID and name
            // references and gets the handler's shared list.
            ToolConfigurationParameterValidationResultData[] parameterValidationsResults = [
                ValidateAutomatedReviewAndModification (toolConfiguration),
                ValidateResourceEntryPoints ("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri),
                ValidateAccountReferenceList (null, null, "welvanix.ignoredDirectAccountAccountReferences",
                                              toolConfiguration.IgnoredDirectAccountAccountReferences, [AccountReferenceTypes.SidType,
                                                                                                        AccountReferenceTypes.NameType], true, 0,
                                              SuiteLanguageStringResourceService.SuiteUserAccountReferenceNotResolvable, this.lastValidatedSids)
            ];

            // A single error anywhere marks the configuration as failing, while all results are
            // kept.
            return new ToolConfigurationValidationResultData
                   {
                       HasErrors = parameterValidationsResults.Any (tcpvr => tcpvr.HasError),
                       ParameterValidationsResults = parameterValidationsResults.ToArray ()
                   };
        }

        protected override ToolTaskPipelineContextData BuildTaskPipelineContext (ToolDefinitionData toolDefinition,
                                                                                 int userId,
                                                                                 RapaToolConfigurationData toolConfiguration)
        {
            // Starts from a new dictionary that GetToolInputVariables fills.
            return new ToolTaskPipelineContextData
                   {
                       TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                       InputVariables = GetToolInputVariables (toolDefinition, userId, [], toolConfiguration)
                   };
        }

        protected override Dictionary<string, object> GetToolInputVariables (ToolDefinitionData toolDefinition,
                                                                             int userId,
                                                                             Dictionary<string, object> inputVariables,
                                                                             RapaToolConfigurationData toolConfiguration)
        {
            // Base variables are gathered before the tool-specific entries are added.
            var inputVars = base.GetToolInputVariables (toolDefinition, userId, inputVariables, toolConfiguration);

            string host = null;

            // Only without configured entry point IDs does the URI decide the host.
            if ( toolConfiguration.ResourceEntryPointIds == null )
            {
                // A local drive path like "E:\Work" uses this machine's host name. Otherwise the
                // first non-empty backslash segment is the host, so "\\host1\share" gives "host1".
                if ( toolConfiguration.Uri.Length > 2
                     && toolConfiguration.Uri [1] == ':'
                     && Char.IsLetter (toolConfiguration.Uri [0])
                     && toolConfiguration.Uri [2] == '\\'
                     && toolConfiguration.Uri.IndexOf (':', 3) < 0 )
                    host = this.environment.HostName;
                else
                    host = toolConfiguration.Uri.Split (['\\'], StringSplitOptions.RemoveEmptyEntries) [0];
            }

            var entryPoints = toolConfiguration.ResourceEntryPointIds?
                                               .Select (id => new RelativeSystemEntryPointData { RelativeUri = String.Empty, SystemEntryPointId = id })
                                               .ToArray ()
                              ??
                              [
                                  GetSystemEntryPointId (2, host, toolConfiguration.Uri)
                                  ?? CreateFileSystemEntryPoint (host, toolConfiguration.Uri, this.environment.UserDomainName + "\\" + this.environment.UserName)
                              ];

            // Add throws if the key already exists, so base variables must not use these names.
            inputVariables.Add ("EntryPoints", entryPoints);
            // Takes a copy of the handler's list as it stands now. If validation has not run on
            // this instance, it holds whatever earlier calls left there.
            inputVariables.Add ("RedundantAccountAccessRightAnalyzerConfiguration", new RedundantAccountAccessRightAnalyzerConfigurationData
                                                                               {
                                                                                   IgnoredAccountReferences = this.lastValidatedSids.ToArray ()
                                                                               });

            return inputVars;
        }
    }
}
