/*
 * Validates this tool's configuration and turns it into task pipeline input, with the uri as the
 * only value read from the command line. Validation combines the base checks with per-analyzer
 * parameter checks for each selected analyzer. BuildTaskPipelineContext pairs the definition's
 * pipeline with the variables from GetToolInputVariables. That method resolves entry points,
 * reusing or creating a file-system entry point for the uri when no ids are given, and maps the
 * selected analyzer ids to registry analyzer ids. The injected analyzer registry is read in both
 * validation and variable building.
 */
namespace welvanix.suite.core.services.toolHandlers.clean
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;

    using welvanix.core.framework.attributes;
    using welvanix.core.framework.extensions;
    using welvanix.technologies.core.data.analyzer;
    using welvanix.technologies.core.data.scanner;
    using welvanix.core.framework.constants.services;
    using welvanix.suite.core.data;
    using welvanix.suite.core.data.tools.clean;
    using welvanix.technologies.core.interfaces.analysis;

    using Newtonsoft.Json;

    public sealed class FrakToolHandlerService : ToolHandlerService<FrakToolConfigurationData>
    {
        #region Dependency Injection

        /// <summary>
        /// Source of the registered analyzer configurations, looked up by Id in
        /// ValidateToolConfiguration and GetToolInputVariables.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalyzerInformationRegistry analyzerInformationRegistry;

        #endregion

        #region Properties

        public override String ToolId => "welvanix.clean.frak";

        #endregion

        #region Methods

        /// <summary>
        /// Only Uri is filled, from the "uri" parameter or null when absent; every other setting
        /// keeps the value the configuration type starts with.
        /// </summary>
        public override Object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition) =>
                new FrakToolConfigurationData() { Uri = commandLine.GetParameterValue("uri", null) };

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, FrakToolConfigurationData toolConfiguration)
        {
            // The analyzer id entry is marked as an error when the id list is null or has no
            // elements.
            List<ToolConfigurationParameterValidationResultData> parameterValidationsResults =
                    new List<ToolConfigurationParameterValidationResultData>()
                    {
                            ValidateAutomatedReviewAndModification(toolConfiguration),
                            ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri),
                            new ToolConfigurationParameterValidationResultData("welvanix.resourceResourceAnalyzerIds", toolConfiguration.ResourceResourceAnalyzerIds, toolConfiguration.ResourceResourceAnalyzerIds is null or { Length: 0 }, 227.ToLanguageString())
                    };

            // Keeps the registered configurations whose Id is among the chosen ids; comparing with
            // true gives no matches instead of an exception when the id list is null.
            ResourceAnalyzerConfigurationData[] configurations = analyzerInformationRegistry.GetAnalyzerConfigurations().Where(analyzer => toolConfiguration.ResourceResourceAnalyzerIds?.Contains(analyzer.Id) == true).ToArray();
            // Round-trips the typed configuration through JSON so ValidateAnalyzerParameters
            // receives it as a dynamic JSON object rather than the typed class.
            dynamic toolConfigAsJson = JsonConvert.DeserializeObject<dynamic>(JsonConvert.SerializeObject(toolConfiguration));

            foreach(ResourceAnalyzerConfigurationData configuration in configurations)
            {
                parameterValidationsResults.AddRange(ValidateAnalyzerParameters(toolConfigAsJson, configuration));
            }

            // HasErrors is true as soon as any single result, base or analyzer-specific, has an
            // error.
            return new ToolConfigurationValidationResultData() { HasErrors = parameterValidationsResults.Any(tcpvr => tcpvr.HasError), ParameterValidationsResults = parameterValidationsResults.ToArray() };
        }

        protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, Int32 userId, FrakToolConfigurationData toolConfiguration) =>
                new ToolTaskPipelineContextData()
                {
                        TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                        InputVariables = GetToolInputVariables(toolDefinition, userId, new Dictionary<String, Object>(), toolConfiguration)
                };

        protected override Dictionary<String, Object> GetToolInputVariables(ToolDefinitionData toolDefinition, Int32 userId, Dictionary<String, Object> inputVariables, FrakToolConfigurationData toolConfiguration)
        {
            Dictionary<String, Object> result = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);

            #region Entry points

            #region Create entryPoint if not exists
            // Only read by the lookup-or-create fallback below, so it stays null when entry point
            // ids are configured.
            String server = null;

            if(toolConfiguration.ResourceEntryPointIds == null)
            {
                // Indicator for a local drive path.
                if(toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] == ':' && Char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] == '\\'
                   && toolConfiguration.Uri.IndexOf(':', 3) < 0)
                {
                    // For example "C:\Data" passes the drive check (letter, colon, backslash, no
                    // further colon), so the local host name becomes the server.
                    server = environment.HostName;
                }
                else
                {
                    // Otherwise the first non-empty backslash-separated segment is taken as the
                    // server, e.g. "\\fs01\share\dir" gives "fs01".
                    server = toolConfiguration.Uri.Split(new Char[]{ '\\' }, StringSplitOptions.RemoveEmptyEntries)[0];
                }
            }
            #endregion

            RelativeSystemEntryPointData[] entryPoints = toolConfiguration.ResourceEntryPointIds?.Select(id =>
                           new RelativeSystemEntryPointData() { RelativeUri = String.Empty, SystemEntryPointId = id }).ToArray() ?? 
                           new RelativeSystemEntryPointData[] { GetSystemEntryPointId(2, server, toolConfiguration.Uri) ?? 
                                                                CreateFileSystemEntryPoint(server, toolConfiguration.Uri, environment.UserDomainName + "\\" + environment.UserName) };

            // Stored under EntryPoints as an array in both cases, even when it holds a single uri.
            inputVariables.Add("EntryPoints", entryPoints);
            #endregion

            ResourceAnalyzerConfigurationData[] analyzerConfigurations = analyzerInformationRegistry.GetAnalyzerConfigurations();

            // Ids with no registered configuration are dropped and the rest map to
            // Information.AnalyzerId; two ids mapping to the same AnalyzerId make ToDictionary
            // throw, and a null id list, which validation marks as an error, makes Where throw.
            Dictionary<String, Object> resourceAnalyzerConfigurations = toolConfiguration.ResourceResourceAnalyzerIds.Where(aid => analyzerConfigurations.Any(ac => ac.Id == aid)).
                                                                                                                     Select(aid => analyzerConfigurations.First(ac => ac.Id == aid).Information.AnalyzerId).
                                                                                                                     ToDictionary(id => id, id => (Object)null);

            // Only the dictionary keys are passed on; its null values are not read.
            inputVariables.Add("ResourceAnalyzerIds", resourceAnalyzerConfigurations.Keys.ToArray());

            inputVariables.Add("ResourceAnalyzerConfigurations", toolConfiguration.AnalyzerConfigurations);
            // The same configuration object is stored under both variable names.
            inputVariables.Add("AnalyzerConfigurations", toolConfiguration.AnalyzerConfigurations);

            return result;
        }

        #endregion
    }
}
