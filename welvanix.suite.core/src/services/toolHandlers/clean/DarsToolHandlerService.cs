/*
 * Turns the settings of the "welvanix.clean.dars" tool into a checked configuration and a
 * ready-to-run task pipeline context. The configuration comes either from command-line parameters
 * or from a caller-supplied object, and is checked in three steps whose results are collected into
 * one validation result. BuildTaskPipelineContext pairs the tool's pipeline definition with input
 * variables from GetToolInputVariables. That method resolves the scanned entry points and wraps
 * the configured ignored user account references in an analyzer configuration. The handler keeps
 * one list across calls and hands it to the account reference check on every validation.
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
    /// Handler for the "welvanix.clean.dars" tool, which has a list of ignored direct user accounts.
    /// </summary>
    public sealed class DarsToolHandlerService : ToolHandlerService<DarsToolConfigurationData>
    {
        /// <summary>
        /// Owned by this handler instance and passed as the last argument to
        /// ValidateAccountReferenceList on each validation, so it lives across calls rather than
        /// per request.
        /// </summary>
        private readonly List<AccountReferenceData> lastValidatedSids = new List<AccountReferenceData> ();

        public override string ToolId => "welvanix.clean.dars";

        public override object GetToolConfigurationFromCommandLineParameters (ToolDefinitionData toolDefinition)
        {
            // The "allowedOwner" value is split on both ',' and ';' and empty pieces are dropped,
            // so "a,;b" gives ["a","b"] and a missing parameter (default empty string) gives an
            // empty array. A missing "uri" stays null.
            return new DarsToolConfigurationData
                   {
                       Uri = this.commandLine.GetParameterValue ("uri", null),
                       IgnoredDirectUserAccountReferences = this.commandLine.GetParameterValue ("allowedOwner", String.Empty)
                                                           .Split ([',', ';'], StringSplitOptions.RemoveEmptyEntries)
                   };
        }

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration (ToolDefinitionData toolDefinition,
                                                                                            DarsToolConfigurationData toolConfiguration)
        {
            // Each result covers one parameter, in a fixed order: automated review settings, the
            // entry point or URI, then the ignored account references, which accept SID or name
            // references.
            ToolConfigurationParameterValidationResultData[] parameterValidationsResults = [
                ValidateAutomatedReviewAndModification (toolConfiguration),
                ValidateResourceEntryPoints ("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri),
                ValidateAccountReferenceList (null, null, "welvanix.ignoredDirectUserAccountReferences",
                                              toolConfiguration.IgnoredDirectUserAccountReferences, [AccountReferenceTypes.SidType,
                                                                                                     AccountReferenceTypes.NameType], true, 0,
                                              SuiteLanguageStringResourceService.SuiteUserAccountReferenceNotResolvable, this.lastValidatedSids)
            ];

            // One failing parameter is enough to mark the whole configuration as having errors,
            // while every per-parameter result is still returned.
            return new ToolConfigurationValidationResultData
                   {
                       HasErrors = parameterValidationsResults.Any (tcpvr => tcpvr.HasError),
                       ParameterValidationsResults = parameterValidationsResults.ToArray ()
                   };
        }

        protected override ToolTaskPipelineContextData BuildTaskPipelineContext (ToolDefinitionData toolDefinition,
                                                                                 int userId,
                                                                                 DarsToolConfigurationData toolConfiguration)
        {
            // Starts from a new, empty dictionary that GetToolInputVariables fills.
            return new ToolTaskPipelineContextData
                   {
                       TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                       InputVariables = GetToolInputVariables (toolDefinition, userId, [], toolConfiguration)
                   };
        }

        protected override Dictionary<string, object> GetToolInputVariables (ToolDefinitionData toolDefinition,
                                                                             int userId,
                                                                             Dictionary<string, object> inputVariables,
                                                                             DarsToolConfigurationData toolConfiguration)
        {
            // The base input variables are gathered first, before the entry point and analyzer
            // entries are added.
            var inputVars = base.GetToolInputVariables (toolDefinition, userId, inputVariables, toolConfiguration);

            string host = null;

            // A host is only needed when no entry point IDs are configured, because only then is
            // the entry point derived from the URI.
            if ( toolConfiguration.ResourceEntryPointIds == null )
            {
                // A local drive path such as "C:\Data" (letter, colon, backslash, no later colon)
                // uses this machine's host name. Otherwise the first backslash-separated part is
                // taken, so "\\srv\share\dir" gives "srv".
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

            // Dictionary.Add throws if a key is already present, so these keys must not also come
            // from the base variables.
            inputVariables.Add ("EntryPoints", entryPoints);
            // The analyzer gets the configured reference strings as entered, not the list filled
            // during validation.
            inputVariables.Add ("DirectUserAccessRightAnalyzerConfiguration", new DirectUserAccessRightAnalyzerConfigurationData
                                                                         {
                                                                             ConfiguredIgnoredAccountReferences = toolConfiguration.IgnoredDirectUserAccountReferences
                                                                         });

            return inputVars;
        }
    }
}
