/*
 * Loads JSON tool definitions from folders under the installation's tools directory when the
 * service initializes, and pairs each one with a registered tool handler. It then answers queries
 * about tools: licensed ids, definitions, configuration parameters and groups, validation, and
 * task pipeline contexts. Handlers must be registered no later than the Initialize run level,
 * because Initialize reads the handler collections to decide which definitions to keep. The
 * parameter and group queries merge the tool handler's own definitions with those of analyzers
 * picked by regex. Those analyzer definitions are expression-evaluated against a clone of each
 * analyzer configuration, and the results are merged by parameter or group Id.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.expressions;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.suite.core.data;
using welvanix.suite.core.interfaces;
using welvanix.suite.core.extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

#nullable enable

namespace welvanix.suite.core.services
{
    /// <summary>
    /// Register fills the handler collections, and Initialize fills toolDefinitions and
    /// toolHandlers. A definition is stored only together with a handler, and handlers left without
    /// a definition are removed at the end of Initialize, so afterwards both dictionaries hold the
    /// same keys.
    /// </summary>
    public sealed class ToolManagerService : Service, IToolManager, IFeature
    {
        #region private class ToolSourceData

        /// <summary>
        /// Describes one folder and its naming rule for tool definition files.
        /// </summary>
        private sealed class ToolSourceData
        {
            /// <summary>
            /// Subfolder under the tools directory; the empty string makes Path.Combine yield the
            /// tools directory itself.
            /// </summary>
            public string RelativePath { get; set; } = default!;

            /// <summary>
            /// Wildcard handed to the file system search; the search result is re-checked by
            /// FileNameFilterPattern.
            /// </summary>
            public string FileNameSearchPattern { get; set; } = default!;

            /// <summary>
            /// Matched against the bare file name of each search hit; only matching files are read.
            /// </summary>
            public string FileNameFilterPattern { get; set; } = default!;

            /// <summary>
            /// When true, the raw file text must pass the signed-document check against the
            /// built-in verification certificate, or the file is skipped.
            /// </summary>
            public bool Verify { get; set; }
        }

        #endregion

        #region Injected Services

        [InjectedService(RunLevel.Initialize)] private IApplicationPath applicationPath = default!;

        [InjectedService(RunLevel.Initialize)] private IExpressionEvaluator expressionEvaluator = default!;

        [InjectedService(RunLevel.Initialize)] private IClone clone = default!;

        [InjectedService(RunLevel.Initialize)] private IFileSystem fileSystem = default!;

        [InjectedService(RunLevel.Initialize)] private IObjectSerializer objectSerializer = default!;

        [InjectedService(RunLevel.Initialize)] private ICertificates certificates = default!;

        [InjectedService(RunLevel.Initialize)] private ILicenseStorage licenseStorage = default!;

        [InjectedService(RunLevel.Initialize)] private IAnalyzerStorage analyzerStorage = default!;

        /// <summary>
        /// Injected at the Startup run level and used only by the parameter and group queries,
        /// never during Initialize.
        /// </summary>
        [InjectedService(RunLevel.Startup)] private IAnalyzerInformationRegistry analyzerInformationRegistry = default!;

        /// <summary>
        /// Injected at the Load run level, which is when Load uses it.
        /// </summary>
        [InjectedService(RunLevel.Load)] private IRpcFeatureRegistration rpcFeatureRegistration = default!;

        #endregion

        #region Fields

        /// <summary>
        /// Caches the numeric id that analyzerStorage returns for each analyzer id string. Under
        /// concurrent first calls, GetOrAdd may run the factory more than once but keeps one value.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> analyzerIds = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Handlers whose ToolId is a regex tried against definition ids; the first registered
        /// handler that matches wins.
        /// </summary>
        private readonly List<ICustomToolHandler> customToolHandlers = new List<ICustomToolHandler>();

        /// <summary>
        /// Like the custom handlers, but a definition also needs a Type equal to the handler's
        /// HandledToolType.
        /// </summary>
        private readonly List<ICommonToolHandler> commonToolHandlers = new List<ICommonToolHandler>();

        /// <summary>
        /// Keyed by definition Id; a later file with the same Id overwrites the earlier entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, ToolDefinitionData> toolDefinitions = new ConcurrentDictionary<string, ToolDefinitionData>();
        /// <summary>
        /// Exact-id handlers are added by Register, and pattern-matched handlers are added per
        /// definition id in Initialize.
        /// </summary>
        private readonly ConcurrentDictionary<string, IToolHandler> toolHandlers = new ConcurrentDictionary<string, IToolHandler>();

        /// <summary>
        /// Sources are read in array order, and a later file with the same tool Id overwrites an
        /// earlier one. For example, welvanix.custom.x.json replaces a signed welvanix.x.json with
        /// the same Id. Custom files are not checked for a signature.
        /// </summary>
        private readonly ToolSourceData[] toolSources = new ToolSourceData[]
                {
                    new ToolSourceData { RelativePath = "", FileNameSearchPattern = "welvanix.*.json", FileNameFilterPattern = @"^welvanix.[_0-9a-zA-Z]+.json$", Verify = true },
                    new ToolSourceData { RelativePath = "", FileNameSearchPattern = "welvanix.custom.*.json", FileNameFilterPattern = @"^welvanix.custom.[_0-9a-zA-Z]+.json$", Verify = false },
                    new ToolSourceData { RelativePath = "clean", FileNameSearchPattern = "welvanix.clean.*.json", FileNameFilterPattern = @"^welvanix.clean.[_0-9a-zA-Z]+.json$", Verify = true },
                    new ToolSourceData { RelativePath = "clean", FileNameSearchPattern = "welvanix.clean.custom.*.json", FileNameFilterPattern = @"^welvanix.clean.custom.[_0-9a-zA-Z]+.json$", Verify = false },
                    new ToolSourceData { RelativePath = "manage", FileNameSearchPattern = "welvanix.manage.*.json", FileNameFilterPattern = @"^welvanix.manage.[_0-9a-zA-Z]+.json$", Verify = true },
                    new ToolSourceData { RelativePath = "manage", FileNameSearchPattern = "welvanix.manage.custom.*.json", FileNameFilterPattern = @"^welvanix.manage.custom.[_0-9a-zA-Z]+.json$", Verify = false },
                    new ToolSourceData { RelativePath = "report", FileNameSearchPattern = "welvanix.report.*.json", FileNameFilterPattern = @"^welvanix.report.[_0-9a-zA-Z]+.json$", Verify = true }
        };

        #endregion

        #region IToolManager Members

        /// <summary>
        /// Sorts a handler by interface in a fixed order: a handler that is both custom and common
        /// goes only into the custom list. An exact handler replaces any earlier one with the same
        /// ToolId. Past the Initialize run level, registration throws.
        /// </summary>
        public void Register(IToolHandler toolHandler)
        {
            if (ServiceManager.CurrentRunLevel > RunLevel.Initialize)
            {
                throw new InvalidOperationException($"Registering of {nameof(IToolHandler)} is not allowed within the current run-level {ServiceManager.CurrentRunLevel}");
            }

            if (toolHandler is ICustomToolHandler customToolHandler)
            {
                customToolHandlers.Add(customToolHandler);

                return;
            }

            if (toolHandler is ICommonToolHandler commonToolHandler)
            {
                commonToolHandlers.Add(commonToolHandler);

                return;
            }

            toolHandlers[toolHandler.ToolId] = toolHandler;
        }

        public string[] GetToolIds()
        {
            // A tool is listed when either its stored id or its legacy form is licensed; the
            // stored id is what is returned.
            return toolDefinitions.Keys.Where(toolId => licenseStorage.IsLicensed(toolId) || licenseStorage.IsLicensed(toolId.ToLegacyToolId())).ToArray();
        }

        /// <summary>
        /// Returns a clone, so callers can change it without altering the loaded definition.
        /// </summary>
        public ToolDefinitionData GetToolConfiguration(string toolId) => getToolConfig(toolId);

        /// <summary>
        /// The handler reads the command-line parameters itself, guided by a clone of the tool
        /// definition.
        /// </summary>
        public dynamic GetToolConfigurationFromCommandLineParameters(string toolId) => getToolHandler(toolId).GetToolConfigurationFromCommandLineParameters(GetToolConfiguration(toolId));

        /// <summary>
        /// Returns one entry per parameter Id across all requested tools. The license filter checks
        /// only the id as given, not the legacy form that GetToolIds also accepts. An unknown id
        /// throws from getToolHandler.
        /// </summary>
        public ToolConfigurationParameterDefinitionData[] GetConfigurationParameterDefinitions(string[] toolIds)
        {
            var result = new Dictionary<string, ToolConfigurationParameterDefinitionData>();

            // One environment serves every tool and analyzer: the Analyzer variable is overwritten
            // for each analyzer, and getAnalyzerId is registered again each time.
            ExpressionEvaluationEnvironment expressionEvaluationEnvironment = new ExpressionEvaluationEnvironment(ServiceManager);

            toolIds = toolIds.Where(toolId => licenseStorage.IsLicensed(toolId)).ToArray();

            foreach (var toolId in toolIds)
            {
                var toolHandler = getToolHandler(toolId);

                ToolDefinitionData toolDefinition = getToolConfig(toolId);

                var result1 = new List<ToolConfigurationParameterDefinitionData>();

                var analyzerConfigurations = analyzerInformationRegistry.GetAnalyzerConfigurations();

                // Each entry is a regex pattern; a null list selects no analyzers.
                var toolAnalyzerIds = toolDefinition.AnalyzerIds ?? [];

                result1.AddRange(toolHandler.GetConfigurationParameterDefinitions(GetToolConfiguration(toolId)));

                // Regex.IsMatch is unanchored, so a pattern matches anywhere in the analyzer id.
                // For example, the pattern "db" selects both "db.main" and "mydb".
                foreach (var analyzerConfiguration in analyzerConfigurations.Where(analyzer => toolAnalyzerIds.Any(toolAnalyzerId => new Regex(toolAnalyzerId).IsMatch(analyzer.Information.AnalyzerId))))
                {
                    // The clone keeps the Id assignment and expression evaluation from changing
                    // the registry's own configuration.
                    var clonedAnalyzerConfiguration = clone.CloneObject(analyzerConfiguration);

                    // Replaces the Id with the numeric id from analyzer storage, using the cache.
                    clonedAnalyzerConfiguration.Id = getAnalyzerId(clonedAnalyzerConfiguration.Information.AnalyzerId);

                    expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("Analyzer", clonedAnalyzerConfiguration));

                    expressionEvaluationEnvironment.RegisterFunction("getAnalyzerId", getAnalyzerId);

                    // Expressions in the definitions can read the cloned configuration as Analyzer
                    // and call getAnalyzerId.
                    clonedAnalyzerConfiguration.ConfigurationParameterDefinitions = expressionEvaluator.EvaluatePropertyValues(clonedAnalyzerConfiguration.ConfigurationParameterDefinitions, expressionEvaluationEnvironment)!;
                    clonedAnalyzerConfiguration.ConfigurationParameterGroupDefinitions = expressionEvaluator.EvaluatePropertyValues(clonedAnalyzerConfiguration.ConfigurationParameterGroupDefinitions, expressionEvaluationEnvironment)!;

                    result1.AddRange(clonedAnalyzerConfiguration.ConfigurationParameterDefinitions.Select(parameter =>
                    {
                        // A JSON round trip turns the analyzer parameter into a tool parameter by
                        // matching property names; any result that deserializes to null is
                        // dropped.
                        var toolParameter = JsonConvert.DeserializeObject<ToolConfigurationParameterDefinitionData>(JsonConvert.SerializeObject(parameter));

                        if (toolParameter != null)
                        {
                            // Clearing the license path means analyzer parameters always pass the
                            // license filter below.
                            toolParameter.IsEnabledLicenseValuePath = null;
                        }

                        return toolParameter;
                    }).Where(parameter => parameter != null)!);
                }

                // A parameter with a license path is kept only when that license value is true,
                // and a missing value counts as false.
                foreach (var toolConfigurationParameterDefinition in result1.Where(parameter => string.IsNullOrEmpty(parameter.IsEnabledLicenseValuePath) || licenseStorage.GetBoolValue(parameter.IsEnabledLicenseValuePath, false)))
                {
                    // The first occurrence of an Id is cloned and kept; later parameters with the
                    // same Id only add their tool. For example, if tools A and B both define
                    // "timeout", the result is one entry with ToolIds containing both A's and B's
                    // handler ToolId.
                    if (!result.TryGetValue(toolConfigurationParameterDefinition.Id, out var mergedParameterDefinition))
                    {
                        mergedParameterDefinition = clone.CloneObject(toolConfigurationParameterDefinition);

                        result[toolConfigurationParameterDefinition.Id] = mergedParameterDefinition;
                    }

                    // Adds the handler's ToolId, not the requested toolId. Union drops duplicates.
                    mergedParameterDefinition.ToolIds = (mergedParameterDefinition.ToolIds ?? []).Union([toolHandler.ToolId]).ToArray();
                }
            }

            return result.Values.ToArray();
        }

        /// <summary>
        /// Built like the parameter query, but for each tool it keeps only the groups referenced by
        /// that tool's parameters. The merged groups are sorted by DisplayOrder.
        /// </summary>
        public ToolConfigurationParameterGroupDefinitionData[] GetConfigurationParameterGroupDefinitions(string[] toolIds)
        {
            var result = new Dictionary<string, ToolConfigurationParameterGroupDefinitionData>();

            ExpressionEvaluationEnvironment expressionEvaluationEnvironment = new ExpressionEvaluationEnvironment(ServiceManager);

            toolIds = toolIds.Where(toolId => licenseStorage.IsLicensed(toolId)).ToArray();

            foreach (var toolId in toolIds)
            {
                {
                    var toolHandler = getToolHandler(toolId);

                    ToolDefinitionData toolDefinition = getToolConfig(toolId);

                    var toolParameterGroupDefinitions = new List<ToolConfigurationParameterGroupDefinitionData>();

                    var analyzerConfigurations = analyzerInformationRegistry.GetAnalyzerConfigurations();

                    var toolAnalyzerIds = toolDefinition.AnalyzerIds ?? [];

                    toolParameterGroupDefinitions.AddRange(toolHandler.GetConfigurationParameterGroupDefinitions(GetToolConfiguration(toolId)));

                    foreach (var analyzerConfiguration in analyzerConfigurations.Where(analyzer => toolAnalyzerIds.Any(toolAnalyzerId => new Regex(toolAnalyzerId).IsMatch(analyzer.Information.AnalyzerId))))
                    {
                        var clonedAnalyzerConfiguration = clone.CloneObject(analyzerConfiguration);

                        clonedAnalyzerConfiguration.Id = getAnalyzerId(clonedAnalyzerConfiguration.Information.AnalyzerId);

                        expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("Analyzer", clonedAnalyzerConfiguration));

                        expressionEvaluationEnvironment.RegisterFunction("getAnalyzerId", getAnalyzerId);

                        clonedAnalyzerConfiguration.ConfigurationParameterGroupDefinitions = expressionEvaluator.EvaluatePropertyValues(clonedAnalyzerConfiguration.ConfigurationParameterGroupDefinitions, expressionEvaluationEnvironment)!;

                        // A JSON round trip converts each analyzer group into a tool group; null
                        // results are dropped, and each remaining group is tagged with the
                        // requested toolId.
                        toolParameterGroupDefinitions.AddRange(clonedAnalyzerConfiguration.ConfigurationParameterGroupDefinitions.Select(parameterGroup => JsonConvert.DeserializeObject<ToolConfigurationParameterGroupDefinitionData>(JsonConvert.SerializeObject(parameterGroup))).Where(parameterGroup => parameterGroup != null).Select(parameterGroup =>
                        {
                            parameterGroup!.ToolIds = [toolId];

                            return parameterGroup;
                        }));
                    }

                    // Runs the full parameter query for this tool alone, analyzer evaluation
                    // included, to collect the GroupIds its parameters use.
                    var usedGroupIds = GetConfigurationParameterDefinitions([toolId]).Where(paramDef => paramDef.GroupId != null).Select(paramDef => paramDef.GroupId).Distinct().ToHashSet();

                    // Groups no parameter of this tool refers to are dropped, including groups
                    // from the tool handler itself.
                    foreach (var toolConfigurationParameterGroupDefinition in toolParameterGroupDefinitions.Where(groupDef => usedGroupIds.Contains(groupDef.Id)))
                    {
                        if (!result.TryGetValue(toolConfigurationParameterGroupDefinition.Id, out var mergedParameterGroupDefinition))
                        {
                            mergedParameterGroupDefinition = clone.CloneObject(toolConfigurationParameterGroupDefinition);

                            result[toolConfigurationParameterGroupDefinition.Id] = mergedParameterGroupDefinition;
                        }

                        // For analyzer groups this Union joins the requested toolId set above with
                        // the handler's ToolId.
                        mergedParameterGroupDefinition.ToolIds = (mergedParameterGroupDefinition.ToolIds ?? []).Union(new[] { toolHandler.ToolId }).ToArray();
                    }
                }
            }

            var parameterGroupDefinitions = result.Values.ToList();

            // List.Sort is not stable, so groups with equal DisplayOrder may come out in any
            // order.
            parameterGroupDefinitions.Sort((g1, g2) => g1.DisplayOrder.CompareTo(g2.DisplayOrder));

            return parameterGroupDefinitions.ToArray();
        }

        /// <summary>
        /// Validates one configuration against every listed tool, with no license filter, and
        /// merges the results by parameter Id.
        /// </summary>
        public ToolConfigurationValidationResultData ValidateToolConfiguration(string[] toolIds, dynamic toolConfiguration)
        {
            try
            {
                var parameterValidationsResults = new Dictionary<string, ToolConfigurationParameterValidationResultData>();

                foreach (var toolId in toolIds)
                {
                    ToolConfigurationValidationResultData toolConfigurationValidationResult = getToolHandler(toolId).ValidateToolConfiguration(GetToolConfiguration(toolId), toolConfiguration);

                    foreach (var parameterValidationsResult in toolConfigurationValidationResult.ParameterValidationsResults)
                    {
                        // A stored result is replaced unless it has an error, so the first error
                        // for an Id sticks. For example, if A reports "port" valid, B reports an
                        // error and C reports it valid, the result keeps B's error.
                        if (!parameterValidationsResults.TryGetValue(parameterValidationsResult.Id, out var parameterValidationResult) || !parameterValidationResult.HasError)
                        {
                            parameterValidationsResults[parameterValidationsResult.Id] = parameterValidationsResult;
                        }
                    }
                }

                return new ToolConfigurationValidationResultData
                {
                    HasErrors = parameterValidationsResults.Values.Any(pvr => pvr.HasError),
                    ParameterValidationsResults = parameterValidationsResults.Values.ToArray()
                };
            }
            catch (Exception e)
            {
                // Logs the inputs as JSON, then rethrows with the original stack trace.
                LogDebug($"ValidateToolConfiguration({JsonConvert.SerializeObject(toolIds)}, {JsonConvert.SerializeObject(toolConfiguration)}) -> EXCEPTION:{Environment.NewLine}{e}");

                throw;
            }
        }

        public ToolTaskPipelineContextData BuildTaskPipelineContext(int userId, string toolId, dynamic toolConfiguration)
        {
            // The handler gets a clone of the definition along with the user and the
            // configuration.
            return getToolHandler(toolId).BuildTaskPipelineContext(GetToolConfiguration(toolId), userId, toolConfiguration);
        }

        #endregion

        #region IService Members

        protected override void Load()
        {
            base.Load();

            rpcFeatureRegistration.RegisterRpcFeature("welvanix.suite.toolManager", () => this, true, false);
        }

        /// <summary>
        /// Each source in toolSources is processed in array order, so later sources override
        /// earlier definitions with the same Id.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            foreach (var toolSource in toolSources)
            {
                // Resolves to InstallationBinaryPath/tools/RelativePath; a missing folder is
                // skipped without logging.
                var sourcePath = Path.Combine(applicationPath.InstallationBinaryPath, "tools", toolSource.RelativePath);

                if (fileSystem.DirectoryExists(sourcePath))
                {
                    // Subfolders are not searched.
                    var fileNames = fileSystem.GetFiles(sourcePath, toolSource.FileNameSearchPattern, SearchOption.TopDirectoryOnly);

                    // The regex re-checks the search results, because the wildcard search is
                    // looser. For example, "welvanix.*.json" also returns welvanix.custom.x.json,
                    // which the regex rejects, so that file loads only through its own custom
                    // source. The unescaped dots match any character.
                    var fileNameRegex = new Regex(toolSource.FileNameFilterPattern);

                    foreach (var fileName in fileNames)
                    {
                        if (fileNameRegex.IsMatch(Path.GetFileName(fileName)))
                        {
                            // Any failure while reading, verifying or deserializing one file is
                            // logged, and loading continues with the next file.
                            try
                            {
                                var toolConfigurationString = fileSystem.ReadAllText(fileName);

                                // Verification runs on the raw text before deserialization, so an
                                // unsigned or altered file from a verified source never reaches
                                // the serializer.
                                if (toolSource.Verify && !certificates.VerifySignedDocumentContent(toolConfigurationString, welvanix.core.framework.services.security.certificates.CertificatesService.BuiltinFileVerificationPublicCertificateId))
                                {
                                    LogDebug($"Skipping tool configuration from {fileName}: file verification failed!");

                                    continue;
                                }

                                // A null result or null definition arrays make the next lines
                                // throw, which the catch below logs, skipping the file.
                                var toolDefinition = objectSerializer.Deserialize<ToolDefinitionData>(toolConfigurationString, true)!;

                                // Parameters and groups without an Id are dropped, because the
                                // merging queries key on Id.
                                toolDefinition.ConfigurationParameterDefinitions = toolDefinition.ConfigurationParameterDefinitions.Where(p => { return !string.IsNullOrEmpty(p.Id); }).ToArray();

                                toolDefinition.ConfigurationParameterGroupDefinitions = toolDefinition.ConfigurationParameterGroupDefinitions.Where(g => { return !string.IsNullOrEmpty(g.Id); }).ToArray();

                                // An exact handler is already in toolHandlers, so only the
                                // definition needs storing.
                                if (toolHandlers.TryGetValue(toolDefinition.Id, out var toolHandler))
                                {
                                    toolDefinitions[toolDefinition.Id] = toolDefinition;
                                }
                                else
                                {
                                    // Custom handlers win over common handlers, and the first
                                    // registered custom handler whose pattern matches is used.
                                    var customToolHandler = customToolHandlers.FirstOrDefault(th => new Regex(th.ToolId).IsMatch(toolDefinition.Id));

                                    if (customToolHandler != null)
                                    {
                                        toolDefinitions[toolDefinition.Id] = toolDefinition;

                                        toolHandlers[toolDefinition.Id] = customToolHandler;
                                    }
                                    else
                                    {
                                        // A common handler also needs an equal tool Type, so the
                                        // same Id can pick different handlers depending on the
                                        // definition's Type.
                                        var commonToolHandler = commonToolHandlers.FirstOrDefault(th => th.HandledToolType == toolDefinition.Type && new Regex(th.ToolId).IsMatch(toolDefinition.Id));

                                        if (commonToolHandler != null)
                                        {
                                            toolDefinitions[toolDefinition.Id] = toolDefinition;

                                            toolHandlers[toolDefinition.Id] = commonToolHandler;
                                        }
                                        else
                                        {
                                            // The definition is not stored, and any earlier
                                            // definition with the same Id stays in place.
                                            LogDebug($"Skipping tool configuration from {fileName}: No handler registered for tool {toolDefinition.Name} ({toolDefinition.Id})");
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                LogError($"Failed to load tool configuration {fileName}: {e.Message}");
                            }
                        }
                    }
                }
            }

            // Keys are copied first so entries can be removed during the loop. This drops exact
            // handlers whose tool never got a definition.
            foreach (var toolId in toolHandlers.Keys.ToArray())
            {
                if (!toolDefinitions.ContainsKey(toolId))
                {
                    toolHandlers.TryRemove(toolId, out _);

                    LogWarning($"No tool configuration loaded for registered tool handler with id = {toolId}. Tool handler removed!");
                }
            }
        }

        #endregion

        #region Implementation functions

        /// <summary>
        /// Expression-function form of getAnalyzerId: the first argument must be a string, and a
        /// missing, null or non-string argument throws. The int result is returned boxed.
        /// </summary>
        private object getAnalyzerId(IExpressionEvaluationEnvironment environment, object?[]? parameters)
        {
            string analyzerId = (string)parameters![0]!;

            return getAnalyzerId(analyzerId);
        }

        private int getAnalyzerId(string analyzerId)
        {
            // The storage lookup runs once per analyzer id, and later calls use the cache.
            return analyzerIds.GetOrAdd(analyzerId, id => analyzerStorage.GetAnalyzerId(id));
        }

        private ToolDefinitionData getToolConfig(string toolId)
        {
            // Tries the normalized id first and then the legacy form. If neither exists, the
            // dictionary indexer throws KeyNotFoundException. The stored definition is always
            // cloned before it is returned.
            return clone.CloneObject(toolDefinitions.TryGetValue(toolId.ToToolId(), out var toolDefinition) ? toolDefinition : toolDefinitions[toolId.ToLegacyToolId()]);
        }

        private IToolHandler getToolHandler(string toolId)
        {
            // Uses the same lookup order as getToolConfig but returns the shared handler without
            // cloning, and throws KeyNotFoundException when neither form is registered.
            if (!toolHandlers.TryGetValue(toolId.ToToolId(), out var toolHandler))
            {
                return toolHandlers[toolId.ToLegacyToolId()];
            }

            return toolHandler;
        }

        #endregion
    }
}
