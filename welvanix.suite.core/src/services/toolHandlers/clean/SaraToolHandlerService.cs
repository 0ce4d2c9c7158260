/*
 * Configures a share-permission analysis tool and turns its configuration into pipeline input
 * variables. The configuration comes either from command-line parameters or from the typed
 * configuration the base service supplies, and it is validated before use.
 * BuildTaskPipelineContext pairs the tool's pipeline definition with the variables from
 * GetToolInputVariables. Those variables hold the entry points to scan and one configuration
 * object for each share analyzer, built from the configuration's flags.
 */
namespace welvanix.suite.core.services.toolHandlers.clean
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using welvanix.core.framework.attributes;
    using welvanix.technologies.core.data.scanner;
    using welvanix.core.framework.constants.services;
    using welvanix.suite.core.data;
    using welvanix.suite.core.data.tools.clean;
    using welvanix.technologies.fileSystem.data.analyzer;

    using Newtonsoft.Json;

    /// <summary>
    /// Binds the generic tool handler to SaraToolConfigurationData, so the base service hands typed
    /// configuration to the overrides below.
    /// </summary>
    public sealed class SaraToolHandlerService : ToolHandlerService<SaraToolConfigurationData>
    {
        /// <summary>
        /// Identifier under which this handler is registered as a tool.
        /// </summary>
        public override String ToolId => "welvanix.clean.sara";

        #region Methods

        /// <summary>
        /// Both values come from the command line: "uri" defaults to null. "unwantedAccounts" is
        /// split on commas and semicolons with empty entries dropped, so "a,,b;c" yields three
        /// references and a missing parameter yields an empty array.
        /// </summary>
        public override Object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition) =>
                new DukeToolConfigurationData()
                {
                        Uri = commandLine.GetParameterValue("uri", null),
                        UnwantedAccountReferences = commandLine.GetParameterValue("unwantedAccounts", String.Empty).Split(new Char[]{ ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                };
        
        protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, SaraToolConfigurationData toolConfiguration)
        {
            // Two checks run: automated review and modification, then the entry points, which are
            // judged from either the given entry point ids or the Uri.
            List<ToolConfigurationParameterValidationResultData> parameterValidationsResults =
                    new List<ToolConfigurationParameterValidationResultData>()
                    {
                            ValidateAutomatedReviewAndModification(toolConfiguration),
                            ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri)
                    };

            // The result has errors as soon as any single parameter check reports one, and every
            // check's result is kept.
            return new ToolConfigurationValidationResultData() { HasErrors = parameterValidationsResults.Any(tcpvr => tcpvr.HasError), ParameterValidationsResults = parameterValidationsResults.ToArray() };
        }

        /// <summary>
        /// Input variables start from a fresh empty dictionary for each pipeline context.
        /// </summary>
        protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, Int32 userId, SaraToolConfigurationData toolConfiguration) =>
                new ToolTaskPipelineContextData()
                {
                        TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                        InputVariables = GetToolInputVariables(toolDefinition, userId, new Dictionary<String, Object>(), toolConfiguration)
                };

        /// <summary>
        /// The base input variables come first, then the entry points and the four analyzer
        /// configurations are added to the passed dictionary.
        /// </summary>
        protected override Dictionary<String, Object> GetToolInputVariables(ToolDefinitionData toolDefinition, Int32 userId, Dictionary<String, Object> inputVariables, SaraToolConfigurationData toolConfiguration)
        {
            Dictionary<String, Object> result = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);
            
            #region Entry points

            #region Create entryPoint if not exists
            // Server stays null when entry point ids are given, because it is only needed to look
            // up or create an entry point from the Uri.
            String server = null;

            if(toolConfiguration.ResourceEntryPointIds == null)
            {
                // Indicator for a local drive path.
                if(toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] == ':' && Char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] == '\\'
                   && toolConfiguration.Uri.IndexOf(':', 3) < 0)
                {
                    // A path such as "C:\data" has a drive letter, a colon and a backslash, and no
                    // further colon from index 3 on, so it is treated as a drive on this host.
                    server = environment.HostName;
                }
                else
                {
                    // Otherwise the first backslash-separated segment is taken as the server, so
                    // "\\files01\share\dir" gives "files01".
                    server = toolConfiguration.Uri.Split(new Char[]{ '\\' }, StringSplitOptions.RemoveEmptyEntries)[0];
                }
            }
            #endregion

            // Reuses a matching file entry point when one exists, and otherwise creates one owned
            // by the current domain user.
            RelativeSystemEntryPointData[] entryPoints = toolConfiguration.ResourceEntryPointIds?.Select(id =>
                           new RelativeSystemEntryPointData() { RelativeUri = String.Empty, SystemEntryPointId = id }).ToArray() ?? 
                           new RelativeSystemEntryPointData[] { GetSystemEntryPointId(2, server, toolConfiguration.Uri) ?? 
                                                                CreateFileSystemEntryPoint(server, toolConfiguration.Uri, environment.UserDomainName + "\\" + environment.UserName) };

            // Given ids become entry points with an empty relative Uri, while a Uri yields exactly
            // one entry point.
            inputVariables.Add("EntryPoints", entryPoints);
            #endregion
            
            // Each analyzer gets its own configuration object carrying only its flag from the tool
            // configuration.
            inputVariables.Add("InheritedSharePermissionsAnalyzerConfiguration", new InheritedSharePermissionsAnalyzerConfigurationData() { CheckInheritedShareAccessRights = toolConfiguration.CheckInheritedShareAccessRights });
            inputVariables.Add("CustomShareAnalyzerConfiguration", new CustomShareAnalyzerConfigurationData() { CheckCustomShareExistence = toolConfiguration.CheckCustomShareExistence });
            // The single Everyone flag also drives the Authenticated Users and Domain Users
            // checks, and indirect access is always checked.
            inputVariables.Add("EveryoneShareFullControlAnalyzerConfiguration", new EveryoneShareFullControlAnalyzerConfigurationData()
                                                                                    {
                                                                                            CheckEveryoneShareFullAccess = toolConfiguration.CheckEveryoneShareFullAccess,
                                                                                            CheckAuthenticatedUsersShareFullAccess = toolConfiguration.CheckEveryoneShareFullAccess,
                                                                                            CheckDomainUsersShareFullAccess = toolConfiguration.CheckEveryoneShareFullAccess,
                                                                                            CheckIndirectAccess = true
                                                                                    });
            // Open shares are checked only when the configuration asks for it.
            inputVariables.Add("OpenShareAnalyzerConfiguration", new OpenShareAnalyzerConfigurationData() { CheckOpenShare = toolConfiguration.CheckOpenShare });

            // The base service's dictionary is returned, not the inputVariables parameter that the
            // entries above were added to.
            return result;
        }

        #endregion
    }
}
