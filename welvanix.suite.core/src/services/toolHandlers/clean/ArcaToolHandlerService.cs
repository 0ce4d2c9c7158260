/*
 * Turns an Arca cleanup request into a validated configuration and the input variables for its
 * task pipeline. The URI comes from the command line, and validation checks review settings, entry
 * points and the selected account analyzers. Each selected analyzer's own parameters are also
 * checked against the configuration. Building the pipeline context resolves the entry points,
 * either from given ids or from the URI and its host. It then maps the selected analyzer ids to
 * the registry's analyzer ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.suite.core.data.tools.clean;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;
using Newtonsoft.Json;

namespace welvanix.suite.core.services.toolHandlers.clean
{
    public sealed class ArcaToolHandlerService : ToolHandlerService<ArcaToolConfigurationData>
    {
        /// <summary>
        /// Registry of analyzer configurations, read during validation and during input building.
        /// </summary>
        [InjectedService((RunLevel)6)]
        private IAnalyzerInformationRegistry analyzerInformationRegistry;

        public override string ToolId
        {
            get => "welvanix.clean.arca";
        }

        /// <summary>
        /// Only Uri is read from the command line, and it stays null when the "uri" parameter is
        /// missing.
        /// </summary>
        public override object GetToolConfigurationFromCommandLineParameters(data.ToolDefinitionData toolDefinition) =>
            new ArcaToolConfigurationData
            {
                Uri = commandLine.GetParameterValue("uri", null),
            };

        protected override data.ToolConfigurationValidationResultData ValidateToolConfiguration(data.ToolDefinitionData toolDefinition, ArcaToolConfigurationData toolConfiguration)
        {
            // The analyzer-id entry counts as an error when the list is null or empty, and it then
            // carries the no-analyzer-selected message.
            List<data.ToolConfigurationParameterValidationResultData> parameterValidationsResults = new()
            {
                ValidateAutomatedReviewAndModification(toolConfiguration),
                ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri),
                new("welvanix.accountResourceAnalyzerIds",
                    toolConfiguration.AccountResourceAnalyzerIds,
                    toolConfiguration.AccountResourceAnalyzerIds is null or { Length: 0 },
                    SuiteLanguageStringResourceService.SuiteNoAnalyzerSelected.ToLanguageString()),
            };

            // The null-conditional compared with true keeps no analyzer when the selection is
            // null, so a missing selection skips the per-analyzer checks.
            ResourceAnalyzerConfigurationData[] accountAnalyzers = analyzerInformationRegistry.GetAnalyzerConfigurations()
                .Where(analyzer => toolConfiguration.AccountResourceAnalyzerIds?.Contains(analyzer.Id) == true).ToArray();

            // A JSON round trip turns the typed configuration into a dynamic object, so each
            // analyzer's parameter check can look up properties by name.
            dynamic toolConfigurationDynamic = JsonConvert.DeserializeObject<dynamic>(JsonConvert.SerializeObject(toolConfiguration));
            foreach (ResourceAnalyzerConfigurationData accountAnalyzer in accountAnalyzers)
            {
                parameterValidationsResults.AddRange(ValidateAnalyzerParameters(toolConfigurationDynamic, accountAnalyzer));
            }

            // One failing parameter result is enough to mark the whole configuration as having
            // errors.
            return new data.ToolConfigurationValidationResultData
            {
                HasErrors = parameterValidationsResults.Any(tcpvr => tcpvr.HasError),
                ParameterValidationsResults = parameterValidationsResults.ToArray(),
            };
        }

        protected override data.ToolTaskPipelineContextData BuildTaskPipelineContext(data.ToolDefinitionData toolDefinition, int userId, ArcaToolConfigurationData toolConfiguration)
        {
            // The pipeline gets an empty dictionary as the starting set of input variables.
            return new()
            {
                TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                InputVariables = GetToolInputVariables(toolDefinition, userId, new(), toolConfiguration),
            };
        }

        protected override Dictionary<string, object> GetToolInputVariables(data.ToolDefinitionData toolDefinition, int userId, Dictionary<string, object> inputVariables,
            ArcaToolConfigurationData toolConfiguration)
        {
            Dictionary<string, object> toolInputVariables = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);
            string hostName = null;
            // A host name is derived only when the URI is used instead of explicit entry point
            // ids.
            if (toolConfiguration.ResourceEntryPointIds is null)
            {
                // A local drive path such as "C:\data" (a letter, a colon, a backslash and no
                // later colon) belongs to this machine, so the current host name is used.
                if (toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] is ':'
                    && char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] is '\\' && toolConfiguration.Uri.IndexOf(':', 3) < 0)
                {
                    hostName = environment.HostName;
                }
                else
                {
                    // For a path such as "\\server\share", the first non-empty backslash segment,
                    // "server", becomes the host.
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
            // Dictionary.Add throws on an existing key, so these keys must not already be present
            // in inputVariables.
            inputVariables.Add("EntryPoints", entryPoints);
            ResourceAnalyzerConfigurationData[] allAnalyzers = analyzerInformationRegistry.GetAnalyzerConfigurations();
            // Selected ids missing from the registry are dropped. ToDictionary throws if two
            // selected ids map to the same AnalyzerId, and the null values are never read here.
            Dictionary<string, object> resourceAnalyzersToConfiguration =
                toolConfiguration.AccountResourceAnalyzerIds.Where(aid => allAnalyzers.Any(ac => ac.Id == aid))
                .ToDictionary(aid => allAnalyzers.First(ac => ac.Id == aid).Information.AnalyzerId, id => null as object);
            inputVariables.Add("ResourceAnalyzerIds", resourceAnalyzersToConfiguration.Keys.ToArray());
            // The same analyzer configurations go in under two variable names.
            inputVariables.Add("ResourceAnalyzerConfigurations", toolConfiguration.AnalyzerConfigurations);
            inputVariables.Add("AnalyzerConfigurations", toolConfiguration.AnalyzerConfigurations);
            return toolInputVariables;
        }
    }
}
