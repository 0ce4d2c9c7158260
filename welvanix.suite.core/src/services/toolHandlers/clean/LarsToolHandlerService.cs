/*
 * Turns the settings of the "welvanix.clean.lars" tool, a maximum admin folder level and where to
 * scan, into a checked configuration and task pipeline input. The configuration is read from the
 * command line or supplied by the caller. It is then validated parameter by parameter. Finally it
 * is turned into pipeline input variables: the entry points to scan and the folder level limit.
 * Unlike the account-based handlers, this one keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// Handler for the "welvanix.clean.lars" tool, which limits the depth of admin folders.
    /// </summary>
    public sealed class LarsToolHandlerService : ToolHandlerService<LarsToolConfigurationData>
    {
        public override string ToolId => "welvanix.clean.lars";

        public override object GetToolConfigurationFromCommandLineParameters (ToolDefinitionData toolDefinition)
        {
            // The level defaults to 6 and also falls back to 6 when the value is not an integer,
            // so "abc" gives 6 and "3" gives 3. Negative or zero values still parse and pass
            // through.
            return new LarsToolConfigurationData
                   {
                       Uri = this.commandLine.GetParameterValue ("uri", null),
                       MaxAdminFolderLevel = Int32.TryParse (this.commandLine.GetParameterValue ("maxAdminFolderLevel", "6"), out var maxAdminFolderLevelInt) ? maxAdminFolderLevelInt : 6
                   };
        }

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration (ToolDefinitionData toolDefinition,
                                                                                            LarsToolConfigurationData toolConfiguration)
        {
            // The folder level is wrapped in a result under its parameter name without any range
            // check in this method, while the other two entries are real checks.
            var parameterValidationsResults = new List<ToolConfigurationParameterValidationResultData>
                                              {
                                                  ValidateAutomatedReviewAndModification (toolConfiguration),
                                                  ValidateResourceEntryPoints ("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri),
                                                  new ToolConfigurationParameterValidationResultData ("welvanix.maxAdminFolderLevel", toolConfiguration.MaxAdminFolderLevel)
                                              };

            // Any single failing entry sets HasErrors, and all entries are returned in order.
            return new ToolConfigurationValidationResultData
                   {
                       HasErrors = parameterValidationsResults.Any (tcpvr => tcpvr.HasError),
                       ParameterValidationsResults = parameterValidationsResults.ToArray ()
                   };
        }

        protected override ToolTaskPipelineContextData BuildTaskPipelineContext (ToolDefinitionData toolDefinition, int userId, LarsToolConfigurationData toolConfiguration)
        {
            // Input variables start from a new, empty dictionary.
            return new ToolTaskPipelineContextData
                   {
                       TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                       InputVariables = GetToolInputVariables (toolDefinition, userId, new Dictionary<string, object> (), toolConfiguration)
                   };
        }

        protected override Dictionary<string, object> GetToolInputVariables (ToolDefinitionData toolDefinition,
                                                                             int userId,
                                                                             Dictionary<string, object> inputVariables,
                                                                             LarsToolConfigurationData toolConfiguration)
        {
            // Base variables are collected before the tool-specific ones below are added.
            var inputVars = base.GetToolInputVariables (toolDefinition, userId, inputVariables, toolConfiguration);

            string host = null;

            // The host is only derived from the URI when no entry point IDs were configured.
            if ( toolConfiguration.ResourceEntryPointIds == null )
            {
                // Matches "C:\path"-style local paths, which map to this machine's host name.
                // Anything else takes the first non-empty backslash-separated segment, so
                // "\\nas\share" gives "nas".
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

            // Add throws on an existing key, so these names must not clash with base variables.
            inputVariables.Add ("EntryPoints", entryPoints);
            // Passed on as the parsed or configured integer.
            inputVariables.Add ("MaxAdminFolderLevel", toolConfiguration.MaxAdminFolderLevel);

            return inputVars;
        }
    }
}
