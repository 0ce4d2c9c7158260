/*
 * Exposes a single service for suite tool work: listing analyzers and tools, validating and
 * starting tool runs, scheduling a scan update, and reading back pipeline configuration,
 * schedules, status and analysis results. Most calls pass through to injected managers and storage
 * services, which are assigned by field injection at startup. Reads usually try persisted task
 * pipeline storage first. When that has nothing, they fall back to the scheduled pipeline task
 * configurations held by the tool controller, so pipelines that are only scheduled still answer.
 * Two string-keyed lookup tables built in the constructor dispatch analysis-result queries and
 * parameter list-item queries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.suite.core.data;
using welvanix.suite.core.data.tools;
using welvanix.suite.core.interfaces;
using welvanix.suite.core.services.query;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.review;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.interfaces.review;
using welvanix.technologies.core.services.query;
using welvanix.technologies.report.data;
using Newtonsoft.Json;

namespace welvanix.suite.core.services
{
    /// <summary>
    /// Holds no per-request state apart from the cached version string. Every other member reads
    /// from the injected services at call time.
    /// </summary>
    public sealed class SuiteApiService : Service, ISuiteApi
	{
        public SuiteApiService()
        {
            // Maps an analysis result type name to a function of the tool collection id and the
            // raw parameter array. GetAnalysisResults looks names up here. The lambdas read the
            // injected fields only when they are invoked, so building them in the constructor,
            // before injection, is fine.
            analysisResultCalculators = new Dictionary<string, Func<Guid, object[], object>>()
            {
                {
                    "analyzerCounters",
                    (toolCollectionId, parameters) => toolAnalysisResults.GetAnalysisStatisticCounters(toolCollectionId)
                },
                {
                    "objectAnalysisResults",
                    (toolCollectionId, parameters) => toolAnalysisResults.GetAnalysisResults(toolCollectionId, ((Newtonsoft.Json.Linq.JToken)parameters[0]).ToObject<string[]>(), Convert.ToInt32(parameters[1]), Convert.ToInt32(parameters[2]))
                }
            };

            // Maps a tool configuration parameter id to a function that produces the selectable
            // list items for that parameter from the current tool configuration.
            // GetToolParameterListItems dispatches through this table. As with the calculators,
            // injected fields are read only when a handler runs.
            this.parameterListItemHandlers = new Dictionary<string, Func<object, ListItemData[]>>()
            {
                {
                    "welvanix.accountResourceAnalyzerIds", (toolConfiguration) =>
                    {
                        // A null configuration gives a null config here. The entry-point filter
                        // below is then skipped, and analyzers of every technology are offered.
                        var config = toolConfiguration?.Convert<CleanToolConfigurationData>();
                        int[] technologyIds = null;
                        // technologyIds stays null, meaning no technology filter, unless the
                        // configuration names at least one resource entry point. The technology
                        // ids of those entry points are then collected without duplicates.
                        if (config?.ResourceEntryPointIds?.Length > 0)
                        {
                            technologyIds = systemStorage.GetSystemEntryPoints(config.ResourceEntryPointIds)
                                                         .Select(sep => sep.TechnologyId)
                                                         .Distinct()
                                                         .ToArray();
                        }
                        // Keeps only analyzers that have at least one test, share a technology
                        // with the chosen entry points, and either declare no object types or
                        // declare one whose masked value exceeds 0x20000000. For example,
                        // 0x20000100 & 0x20002700 gives 0x20000100 and passes. 0x20000000 gives
                        // exactly 0x20000000 and fails. Items are sorted by the invariant-culture
                        // text of their name key.
                        return analyzerInformationRegistry.GetAnalyzerConfigurations()
                                                          .Where(ac => ac.Tests?.Length > 0
                                                                       && (technologyIds == null || ac.TechnologyIds.Intersect(technologyIds).Any())
                                                                       && (ac.ObjectTypes == null || ac.ObjectTypes.Any(objectType => (objectType & 0x20002700) > 0x20000000)))
                                                          .Select(ac => new ListItemData()
                                                          {
                                                              ParameterId = "welvanix.accountResourceAnalyzerIds",
                                                              UserDefinedName = null,
                                                              UserDefinedDescription = null,
                                                              Name = ac.Information.Name,
                                                              Description = ac.Information.Description,
                                                              Value = ac.Id
                                                          })
                                                          .OrderBy(li => languageStrings.GetLanguageString(li.Name, CultureInfo.InvariantCulture))
                                                          .ToArray();
                    }
                },
                {
                    "welvanix.resourceResourceAnalyzerIds", (toolConfiguration) =>
                    {
                        // Builds the same technology filter as the account analyzer handler. A
                        // null or empty entry-point list means no technology filter.
                        var config = toolConfiguration?.Convert<CleanToolConfigurationData>();
                        int[] technologyIds = null;
                        if (config?.ResourceEntryPointIds?.Length > 0)
                        {
                            technologyIds = systemStorage.GetSystemEntryPoints(config.ResourceEntryPointIds)
                                                         .Select(sep => sep.TechnologyId)
                                                         .Distinct()
                                                         .ToArray();
                        }
                        // Differs from the account handler only in the object-type test, which
                        // clears the bits of 0x20002700 before comparing. For example, 0x20000100
                        // masks to 0 and fails, while 0x40000100 masks to 0x40000000 and passes.
                        // Items are ordered by the invariant-culture text of the name key.
                        return analyzerInformationRegistry.GetAnalyzerConfigurations()
                                                          .Where(ac => ac.Tests?.Length > 0
                                                                       && (technologyIds == null || ac.TechnologyIds.Intersect(technologyIds).Any())
                                                                       && (ac.ObjectTypes == null || ac.ObjectTypes.Any(objectType => (objectType & ~0x20002700) > 0x20000000)))
                                                          .Select(ac => new ListItemData()
                                                          {
                                                              ParameterId = "welvanix.resourceResourceAnalyzerIds",
                                                              UserDefinedName = null,
                                                              UserDefinedDescription = null,
                                                              Name = ac.Information.Name,
                                                              Description = ac.Information.Description,
                                                              Value = ac.Id
                                                          })
                                                          .OrderBy(li => languageStrings.GetLanguageString(li.Name, CultureInfo.InvariantCulture))
                                                          .ToArray();
                    }
                },
                {
                    "welvanix.reviewSystemIds", (toolConfiguration) =>
                    {
                        // Ignores the tool configuration and lists every stored review system.
                        // User-defined names and descriptions are carried over, and storage order
                        // is kept.
                        return reviewSystemStorage.GetReviewSystems(reviewSystemStorage.GetReviewSystemIds())
                                                  .Select(rs => new ListItemData()
                                                  {
                                                      ParameterId = "welvanix.reviewSystemIds",
                                                      UserDefinedName = rs.UserDefinedName,
                                                      UserDefinedDescription = rs.UserDefinedDescription,
                                                      Name = rs.Name,
                                                      Description = rs.Description,
                                                      Value = rs.Id
                                                  })
                                                  .ToArray();
                    }
                },
                {
                    "welvanix.minimumAccessRightCategoryId", (toolConfiguration) =>
                    {
                        // Excludes special categories and categories bound to exactly one
                        // technology. For example, a category with 0 or 3 technology ids is
                        // listed, while one with a single id is not. The configuration argument is
                        // not used.
                        return accessRightCategoryStorage.GetAccessRightCategories()
                                                         .Where(arc => !arc.IsSpecial && arc.TechnologyIds.Length != 1)
                                                         .Select(arc => new ListItemData()
                                                         {
                                                             ParameterId = "welvanix.minimumAccessRightCategoryId",
                                                             UserDefinedName = null,
                                                             UserDefinedDescription = null,
                                                             Name = arc.DisplayName,
                                                             Description = arc.Description,
                                                             Value = arc.Id
                                                         })
                                                         .ToArray();
                    }
                }
            };
        }

		/// <summary>
		/// Builds the version text once and caches it in the version field for later calls.
		/// </summary>
		public string GetVersion()
        {
            if (String.IsNullOrEmpty(this.version))
            {
                // The text is a fixed prefix, the product version, two spaces, then the release. A
                // "-stage" suffix is added unless the stage is Release, compared
                // case-insensitively. For example, version 2.1, release 3 and stage Beta give
                // "<prefix> 2.1  3-Beta". Stage "release" adds no suffix.
                this.version = this.version ?? $"{"CARO-Suite"} {this.buildInformation.GetExecutingAssemblyProductVersion()}  {this.buildInformation.GetExecutingAssemblyProductRelease()}{(this.buildInformation.GetExecutingAssemblyProductStage().Equals("Release", StringComparison.OrdinalIgnoreCase) ? String.Empty : $"-{this.buildInformation.GetExecutingAssemblyProductStage()}")}";
            }

            return this.version;
        }

        public AnalyzerInformationData[] ListAnalyzers()
        {
            return this.analyzerInformationRegistry.GetAnalyzersInformation();
        }

        /// <summary>
        /// Preview tools are hidden unless the "tool.allowPreview" configuration value is true.
        /// That value defaults to false when it is not set.
        /// </summary>
        public ToolInformationData[] ListTools()
        {
            var allowPreview = this.applicationConfiguration.GetValue<bool>("tool.allowPreview", false);
            // Reads each tool's configuration by id and copies its descriptive fields into a
            // ToolInformationData. The non-short-circuit | evaluates both sides, which has no
            // effect here because both are plain reads.
            return this.toolManager.GetToolIds()
                                   .Select(toolId => this.toolManager.GetToolConfiguration(toolId))
                                   .Where(toolConfiguration => !(toolConfiguration.IsPreview) | allowPreview)
                                   .Select(toolConfiguration => new ToolInformationData()
                                   {
                                       Id = toolConfiguration.Id,
                                       Type = toolConfiguration.Type,
                                       TechnologyIds = toolConfiguration.TechnologyIds,
                                       ObjectTypes = toolConfiguration.ObjectTypes,
                                       Acronym = toolConfiguration.Acronym,
                                       Color = toolConfiguration.Color,
                                       AnalyzerIds = toolConfiguration.AnalyzerIds,
                                       Name = toolConfiguration.Name,
                                       Description = toolConfiguration.Description,
                                       IsPreview = toolConfiguration.IsPreview
                                   })
                                   .ToArray();
        }

        public ToolConfigurationParameterDefinitionData[] GetToolParameters(string[] toolIds)
        {
            return this.toolManager.GetConfigurationParameterDefinitions(toolIds);
        }

        public ToolConfigurationParameterGroupDefinitionData[] GetToolParameterGroups(string[] toolIds)
        {
            return this.toolManager.GetConfigurationParameterGroupDefinitions(toolIds);
        }

        /// <summary>
        /// Returns the tool manager's validation result unchanged. Only an exception is
        /// intercepted.
        /// </summary>
        public ToolConfigurationValidationResultData CheckParameters(string[] toolIds, dynamic toolConfiguration)
        {
            try
            {
                return this.toolManager.ValidateToolConfiguration(toolIds, toolConfiguration);
            }
            catch (Exception e)
            {
                // Logs the tool ids and configuration as JSON at debug level. The bare throw then
                // rethrows the original exception with its stack trace intact.
                this.LogDebug($"CheckParameters({JsonConvert.SerializeObject(toolIds)}, {JsonConvert.SerializeObject(toolConfiguration)}) -> EXCEPTION:{Environment.NewLine}{e}");
                throw;
            }
        }

        /// <summary>
        /// Validates before anything starts. The caller supplies the collection id, and the same id
        /// is returned, so starting does not create a new identifier here.
        /// </summary>
        public Guid StartTool(int userId, string[] toolIds, string name, string description, object toolConfiguration, Guid toolCollectionId, bool isManuallyStarted, TaskScheduleData taskSchedule)
        {
            var validationResult = this.toolManager.ValidateToolConfiguration(toolIds, toolConfiguration);
            if (validationResult.HasErrors)
            {
                // Each failed parameter's error message is a language-string key resolved in the
                // invariant culture. For example, two failing parameters yield a two-line
                // ArgumentException message, and the tool collection is never started.
                throw new ArgumentException(String.Join(Environment.NewLine, validationResult.ParameterValidationsResults.Where(pvr => pvr.HasError).Select(pvr => this.languageStrings.GetLanguageString(pvr.ErrorMessage, CultureInfo.InvariantCulture))));
            }
            // "finished" is passed as a fixed argument to the controller alongside the run's name,
            // description, configuration and schedule.
            this.toolController.StartToolCollection(userId, toolCollectionId, toolIds, name, description, toolConfiguration, "finished", isManuallyStarted, taskSchedule);
            return toolCollectionId;
        }

        /// <summary>
        /// Persists a one-task pipeline that updates an existing scan at the given time and returns
        /// the new pipeline id. The update runs later through the task system, not inside this
        /// call.
        /// </summary>
        public Guid ScheduleScanUpdate(int scanId, DateTime startTime)
        {
            // One new id serves as the outer task's context id, the pipeline id and the inner scan
            // task's pipeline id. This ties the scan task back to its pipeline.
            var id = Guid.NewGuid();
            // The outer task is a pipeline task that has not been created yet. Its single inner
            // task is a system scan whose PipelineTaskId matches the task item's TaskId,
            // "resourceScanUpdate". The scan id doubles as the pipeline configuration and the scan
            // to update. The site and user ids are 0, and the priority is 10 on both levels.
            var config = new TaskConfigurationData()
            {
                ContextId = id,
                TaskTypeId = "welvanix.taskPipeline",
                Priority = (short)10,
                SiteId = 0,
                ScheduledTime = startTime,
                Parameter = new TaskPipelineTaskParameter()
                {
                    TaskPipelineId = id,
                    IsTaskPipelineCreated = false,
                    TaskFinishedNotifyMessage = String.Empty,
                    PipelineConfiguration = scanId,
                    InitialVariables = new Dictionary<string, object>(),
                    TaskSchedule = new TaskScheduleData(),
                    Definition = new TaskPipelineDefinitionData()
                    {
                        PipelineType = 0x0100,
                        Name = 156.ToLanguageString(),
                        Description = 157.ToLanguageString(),
                        Tasks = new TaskPipelineTaskItemConfigurationData[]
                        {
                            new TaskPipelineTaskItemConfigurationData()
                            {       
                                Name = 156.ToLanguageString(),
                                Description = 157.ToLanguageString(),
                                FinishedTaskIds = new string[0],
                                Ratio = 1,
                                TaskId = "resourceScanUpdate",
                                VariableCalculationExpressions = new Dictionary<string, string>(),
                                Configuration = new TaskConfigurationData()
                                {
                                    ContextId = id,
                                    Priority = (short)10,
                                    ScheduledTime = startTime,
                                    SiteId = 0,
		                            TaskTypeId = "welvanix.scanner.system",
                                    Parameter = new SystemScanTaskParameter()
                                    {
                                        PipelineId = id, 
                                        PipelineTaskId = "resourceScanUpdate",
                                        UserId = 0,
                                        OriginalScanId = scanId,
                                        ScanMode = 2 /* update: only if modified */,
                                        RelativeSystemEntryPoints = new RelativeSystemEntryPointData[0]
                                    }
                                }
                            }
                        }
                    }
                }
            };

            // Only saves the task configuration. Nothing is started directly, so the scheduled
            // time decides when the pipeline runs.
            this.taskConfigurationStorage.SaveNewTasks(new []{ config });

            return id;
        }

        /// <summary>
        /// Gathers the configuration behind a tool collection into one PipelineConfigurationData.
        /// Only the parts matching the pipeline type are filled, and the rest stay null.
        /// </summary>
        public PipelineConfigurationData GetToolConfiguration(Guid toolCollectionId)
        {
            var tcid = new PipelineConfigurationData();
            // A type of 0 is treated as unknown to storage, so the pipeline is then looked up
            // among the scheduled pipelines.
            var pipelineType = this.taskPipelineStorage.GetPipelineType(toolCollectionId);
            TaskPipelineTaskParameter scheduledTaskConfiguration = null;
            if (pipelineType == 0)
            {
                scheduledTaskConfiguration = this.toolController.GetScheduledPipelineTaskConfigurations()
                                                                .Select(taskConfiguration => taskConfiguration.Parameter)
                                                                .OfType<TaskPipelineTaskParameter>()
                                                                .FirstOrDefault(p => p.TaskPipelineId == toolCollectionId);
                // If the pipeline is not scheduled either, the type stays 0. It then falls through
                // to the default branch, whose bit tests all fail, so an empty result is returned.
                pipelineType = scheduledTaskConfiguration?.Definition.PipelineType ?? 0;
            }

            // The three exact cases run first. For example, 0x0300 also contains bit 0x0100, but
            // it is handled by its own case and never reaches the default branch's bit tests.
            switch (pipelineType)
            {
                // A stored configuration wins. The scheduled pipeline's configuration is used only
                // when storage returns null.
                case 0x0300: // Resource scan analysis
                    tcid.ResourceScanAnalysisConfiguration = this.taskPipelineStorage.GetPipelineConfiguration(toolCollectionId);
                    if (tcid.ResourceScanAnalysisConfiguration == null)
                    {
                        tcid.ResourceScanAnalysisConfiguration = scheduledTaskConfiguration?.PipelineConfiguration;
                    }
                    break;
                case 0x1000: // Modification configuration
                    // The cast requires the stored object to be a ModificationInformationData or
                    // null. Any other type throws InvalidCastException.
                    tcid.ModificationConfiguration = (ModificationInformationData)this.taskPipelineStorage.GetPipelineConfiguration(toolCollectionId);
                    if (tcid.ModificationConfiguration == null)
                    {
                        tcid.ModificationConfiguration = (ModificationInformationData)scheduledTaskConfiguration?.PipelineConfiguration;
                    }
                    break;
                // Report pipelines may store either the report task configuration itself or a
                // generic pipeline configuration. In the second case, the report settings are
                // found among the pipeline variables.
                case 0x1_0000: // Report configuration
                    // Read once into o, so the object can be tried as both a report configuration
                    // and a pipeline configuration.
                    var o = this.taskPipelineStorage.GetPipelineConfiguration(toolCollectionId);
                    tcid.ReportConfiguration = o as ReportTaskConfigurationData;
                    // Searches the pipeline variables for a task configuration whose parameter is
                    // a report configuration and takes the first one found. The variables may be
                    // null, in which case nothing is set.
                    if (tcid.ReportConfiguration == null && o is TaskPipelineConfigurationData ptcd)
                    {
                        var variables = this.taskPipelineStorage.GetVariables(toolCollectionId);
                        if (variables != null)
                        {
                            tcid.ReportConfiguration = variables.Values
                                                                .OfType<TaskConfigurationData>()
                                                                .Select(tc => tc.Parameter)
                                                                .OfType<ReportTaskConfigurationData>()
                                                                .FirstOrDefault();
                            if (tcid.ReportConfiguration != null)
                            {
                                // The pipeline configuration's user id is overwritten with the
                                // report's author before it is exposed as ToolReportConfiguration.
                                // This changes the ptcd object returned by storage.
                                ptcd.UserId = tcid.ReportConfiguration.ReportConfiguration.AuthorUserId;
                                tcid.ToolReportConfiguration = ptcd;
                            }
                        }
                    }
                    // Whichever stored form failed, the scheduled pipeline's configuration is the
                    // last fallback. It must be a ReportTaskConfigurationData or null for the cast
                    // to succeed.
                    if (tcid.ReportConfiguration == null)
                    {
                        tcid.ReportConfiguration = (ReportTaskConfigurationData)scheduledTaskConfiguration?.PipelineConfiguration;
                    }
                    break;
                // Combined pipeline types are decoded bit by bit. For example, 0x1100 has bits
                // 0x0100 and 0x1000, so it gets the scan analysis configuration and the
                // modification found from the definition's main task.
                default:
                    // Only types with bit 0x0100 are handled. Any other unmatched type, 0
                    // included, leaves every part null.
                    if ((pipelineType & 0x0100) > 0)
                    {
                        var definition = this.taskPipelineStorage.GetPipelineDefinition(toolCollectionId);
                        tcid.ResourceScanAnalysisConfiguration = this.taskPipelineStorage.GetPipelineConfiguration(toolCollectionId);
                        if (tcid.ResourceScanAnalysisConfiguration == null)
                        {
                            tcid.ResourceScanAnalysisConfiguration = this.toolController.GetScheduledPipelineTaskConfigurations()
                                                                                        .Select(taskConfiguration => taskConfiguration.Parameter)
                                                                                        .OfType<TaskPipelineTaskParameter>()
                                                                                        .FirstOrDefault(pipeline => pipeline.TaskPipelineId == toolCollectionId)
                                                                                       ?.PipelineConfiguration;
                        }
                        // The modification id comes from the first task id that
                        // IsModificationMainTask recognises. That id is written through the out
                        // variable before Any stops.
                        if ((pipelineType & 0x1000) > 0)
                        {
                            int modificationId = 0;
                            if (definition.Tasks.Any(t => t.TaskId.IsModificationMainTask(out modificationId)))
                            {
                                tcid.ModificationConfiguration = this.modificationStorage.GetModificationInformation(modificationId);
                            }
                        }
                        // With bit 0x0400, and no modification found by task id, the modification
                        // whose analysis pipeline id equals this collection is used. If there is
                        // none, the result is null.
                        if ((pipelineType & 0x0400) > 0 && tcid.ModificationConfiguration == null)
                        {
                            tcid.ModificationConfiguration = this.modificationStorage.GetAllModificationInformation()
                                                                                     .FirstOrDefault(modifyInfo => modifyInfo.AnalysisPipelineId == toolCollectionId);
                        }
                        if ((pipelineType & 0x1_0000) > 0)
                        {
                            // The report task is found by its task type id. If none exists,
                            // ReportConfiguration stays null.
                            var reportTask = definition.Tasks.FirstOrDefault(t => t.Configuration.TaskTypeId.Equals("welvanix.tasks.report.creation"));
                            if (reportTask != null)
                            {
                                // Serialising the parameter and deserialising it as
                                // ReportTaskConfigurationData converts whatever object type the
                                // parameter holds into the report configuration type.
                                var reportConfiguration = this.objectSerializer.Deserialize<ReportTaskConfigurationData>(this.objectSerializer.Serialize(reportTask.Configuration.Parameter, false), true);
                                tcid.ReportConfiguration = reportConfiguration;
                            }
                        }
                    }
                    break;
            }

            return tcid;
        }

        /// <summary>
        /// The persisted schedule is preferred, and the controller's schedule is asked only when
        /// storage has none.
        /// </summary>
        public TaskScheduleData GetToolSchedule(Guid toolCollectionId)
        {
            var schedule = this.taskPipelineStorage.GetPipelineSchedule(toolCollectionId);
            if (schedule == null)
            {
                schedule = this.toolController.GetToolSchedule(toolCollectionId);
            }
            return schedule;
        }

        /// <summary>
        /// Merges persisted and controller schedules per tool collection for an interval. Keys
        /// present only in storage whose start falls outside the interval keep a null value.
        /// </summary>
        public Dictionary<Guid, TaskScheduleData[]> GetToolsSchedules(Guid[] toolCollectionIds, DateTime intervalStartTime, DateTime intervalEndTime, bool includeCalculated)
        {
            // A persisted schedule is kept only when its UTC start lies within the interval, with
            // both ends inclusive. For example, a start equal to intervalEndTime is kept, and
            // anything else becomes null.
            var schedules = this.taskPipelineStorage.GetPipelinesSchedule(toolCollectionIds)
                                                    .ToDictionary(kvp => kvp.Key, kvp =>  
                                                    {
                                                        if (kvp.Value.StartUtcTime >= intervalStartTime && kvp.Value.StartUtcTime <= intervalEndTime)
                                                        {
                                                            return new [] { kvp.Value };
                                                        }
                                                        return null;
                                                    });
            // The controller's schedules, calculated ones included when includeCalculated is set,
            // are merged in for the same ids and interval.
            foreach(var pair in this.toolController.GetToolsSchedules(toolCollectionIds, intervalStartTime, intervalEndTime, includeCalculated))
            {
                // When both sources have schedules for a key, Union joins them and drops entries
                // equal to one already present. Otherwise the controller's array replaces the null
                // or missing entry.
                if (schedules.TryGetValue(pair.Key, out var scheds) && scheds != null)
                {
                    schedules[pair.Key] = scheds.Union(pair.Value).ToArray();
                }
                else
                {
                    schedules[pair.Key] = pair.Value;
                }
            }
            return schedules;
        }

        /// <summary>
        /// The controller is the source of truth. Storage is updated only when the controller
        /// reports that the schedule changed, so a rejected update leaves the stored schedule
        /// untouched.
        /// </summary>
        public bool SetToolSchedule(Guid toolCollectionId, TaskScheduleData schedule)
        {
            var updated = this.toolController.SetToolSchedule(toolCollectionId, schedule);
            if (updated)
            {
                this.taskPipelineStorage.SetPipelineSchedule(toolCollectionId, schedule);
            }
            
            return updated;
        }

        /// <summary>
        /// Execution is cancelled first, then the stored pipeline is deleted. The pipeline is
        /// removed even when it was only scheduled.
        /// </summary>
        public void CancelTools(Guid toolCollectionId)
        {
            this.toolController.CancelToolCollectionExecution(toolCollectionId);
            this.taskPipelineStorage.DeleteTaskPipeline(toolCollectionId);
        }

        /// <summary>
        /// Returns the stored execution status when one exists. Otherwise it builds a waiting
        /// status from the scheduled pipeline, or returns null if the id is neither executed nor
        /// scheduled.
        /// </summary>
        public TaskPipelineExecutionStatusData GetToolStatus(Guid toolCollectionId)
        {
            var executionStatus = this.taskPipelineStorage.GetTaskPipelineExecutionStatus(toolCollectionId);
            if (executionStatus != null)
            {
                return executionStatus;
            }
            // The same scheduled-pipeline lookup by TaskPipelineId is used in
            // GetToolConfiguration.
            var scheduledPipeline = this.toolController.GetScheduledPipelineTaskConfigurations()
                                                       .Select(taskConfiguration => taskConfiguration.Parameter)
                                                       .OfType<TaskPipelineTaskParameter>()
                                                       .FirstOrDefault(p => p.TaskPipelineId == toolCollectionId);
            if (scheduledPipeline == null)
            {
                return null;
            }
            // A pipeline that has not run yet is reported as fully waiting, with 100 percent
            // waiting ratio, zero counts and its scheduled UTC start time. Per-task progress is
            // left empty here, unlike GetToolStatusList.
            return new TaskPipelineExecutionStatusData()
            {
                TaskPipelineId = scheduledPipeline.TaskPipelineId,
                PipelineType = scheduledPipeline.Definition.PipelineType,
                Configuration = scheduledPipeline.PipelineConfiguration,
                Name = scheduledPipeline.Definition.Name,
                Description = scheduledPipeline.Definition.Description,
                StartTime = scheduledPipeline.TaskSchedule.StartUtcTime,
                ExecutionSeconds = 0,
                WaitingRatio = 100,
                ExecutingRatio = 0,
                FinishedRatio = 0,
                ExecutionState = TaskStates.Waiting,
                ResultExecutionState = TaskStates.Waiting,
                TotalWarningCount = 0,
                TotalErrorCount = 0,
                TaskExecutionProgress = new TaskPipelineTaskExecutionStatusData[0]
            };
		}

        /// <summary>
        /// Combines scheduled-but-not-run pipelines with executed ones into one filtered, sorted
        /// and paged status list.
        /// </summary>
        public TaskPipelineExecutionStatusData[] GetToolStatusList(StorageQueryData query)
        {
            // Each scheduled pipeline becomes a fully waiting status. Every task in its definition
            // gets a waiting progress entry that carries its ratio.
            var scheduledPipelines = this.toolController.GetScheduledPipelineTaskConfigurations()
                                                        .Select(taskConfiguration => taskConfiguration.Parameter)
                                                        .OfType<TaskPipelineTaskParameter>()
                                                        .Select(pipeline => new TaskPipelineExecutionStatusData()
                                                        {
                                                            TaskPipelineId = pipeline.TaskPipelineId,
                                                            PipelineType = pipeline.Definition.PipelineType,
                                                            Configuration = pipeline.PipelineConfiguration,
                                                            Name = pipeline.Definition.Name,
                                                            Description = pipeline.Definition.Description,
                                                            StartTime = pipeline.TaskSchedule.StartUtcTime,
                                                            ExecutionSeconds = 0,
                                                            WaitingRatio = 100,
                                                            ExecutingRatio = 0,
                                                            FinishedRatio = 0,
                                                            ExecutionState = TaskStates.Waiting,
                                                            ResultExecutionState = TaskStates.Waiting,
                                                            TotalWarningCount = 0,
                                                            TotalErrorCount = 0,
                                                            TaskExecutionProgress = pipeline.Definition.Tasks.Select(t =>
                                                                                                 new TaskPipelineTaskExecutionStatusData()
                                                                                                 {
                                                                                                    Id = t.TaskId,
                                                                                                    Name = t.Name,
                                                                                                    Description = t.Description,
                                                                                                    Ratio = t.Ratio,
                                                                                                    ExecutionState = TaskStates.Waiting,
                                                                                                    LastStatusMessage = null
                                                                                                 }).ToArray()
                                                                 })
                                                        .ToList();
            var executed = this.taskPipelineStorage.GetTaskPipelineExecutionStatusList();
            // A pipeline that has an execution status is dropped from the scheduled list. Its
            // stored status, which reflects actual progress, is used instead.
            scheduledPipelines.RemoveAll(w => executed.Any(e => e.TaskPipelineId == w.TaskPipelineId));
            // These maps are built once per call and shared by every per-status query evaluation
            // below.
            var systemEntryPointClaimMapping = this.systemStorage.GetSystemEntryPointClaimMapping();
            var systemEntryPointTechnologyMapping = this.systemStorage.GetSystemEntryPoints(systemEntryPointClaimMapping.Keys.ToArray())
                                                                      .ToDictionary(sep => sep.Id, sep => sep.TechnologyId);
            // Scheduled entries come first in the union, so a pipeline that is both scheduled and
            // executed would appear twice if line 507 did not drop it. Each status is filtered
            // through an in-memory query processor that receives the entry-point claim and
            // technology maps built above. The filtered sequence is sorted by start time before
            // paging, so each page is a slice of the whole sorted list. A null query
            // returns every status, and with no paging every filtered status is kept.
            return scheduledPipelines.Union(executed)
                                     .Where(status => query == null || ((InMemoryQueryResult)new InMemoryTaskPipelineQueryProcessor(status, systemEntryPointClaimMapping, systemEntryPointTechnologyMapping).ProcessQuery(query.Query)).Result)
                                     .OrderByDescending(status => status.StartTime)
                                     .Skip(query?.Paging?.StartIndex ?? 0)
                                     .Take(query?.Paging?.Count ?? Int32.MaxValue)
                                     .ToArray();
        }

        /// <summary>
        /// Dispatches to a calculator by result type. "objectAnalysisResults" expects a JSON token
        /// convertible to string[] plus two values convertible to int. With fewer than three
        /// parameters, it throws IndexOutOfRangeException.
        /// </summary>
        public object GetAnalysisResults(Guid toolCollectionId, string analysisResultType, object[] parameters)
        {
            if (this.analysisResultCalculators.TryGetValue(analysisResultType, out Func<Guid, object[], object> calculator))
            {
                return calculator.Invoke(toolCollectionId, parameters);
            }

            // An unknown result type is reported by name rather than returning null.
            throw new NotImplementedException(analysisResultType);
        }

        /// <summary>
        /// Dispatches to the list-item handler registered for the parameter id.
        /// </summary>
        public ListItemData[] GetToolParameterListItems(string parameterId, dynamic toolConfiguration)
        {
            if (this.parameterListItemHandlers.TryGetValue(parameterId, out Func<dynamic, ListItemData[]> dynamicFunc))
            {
                // Func<dynamic, ListItemData[]> and Func<object, ListItemData[]> are the same
                // delegate type at run time, so this assignment needs no conversion.
                Func<object, ListItemData[]> func = dynamicFunc;
                return func(toolConfiguration);
            }

            // A parameter without a handler yields an empty array rather than null, so callers can
            // enumerate the result directly.
            return new ListItemData[0];
        }

        /// <summary>
        /// Filled only in the constructor and never changed afterwards.
        /// </summary>
        private readonly Dictionary<string, Func<Guid, object[], object>> analysisResultCalculators;

        /// <summary>
        /// Declared with a dynamic argument, while the constructor's initializer uses object. At
        /// run time the two delegate types are identical.
        /// </summary>
        private readonly Dictionary<string, Func<dynamic, ListItemData[]>> parameterListItemHandlers;

        /// <summary>
        /// Null until GetVersion first builds the version text.
        /// </summary>
        private string version;

        #region Dependency Injection

        /// <summary>
        /// Each service below is assigned through its attribute at the startup run level. Neither
        /// the constructor nor the lookup tables touch these fields until a member is called.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IApplicationConfiguration applicationConfiguration;
        [InjectedService(RunLevel.Startup)]
        private IToolManager toolManager;
        [InjectedService(RunLevel.Startup)]
        private IToolController toolController;
        [InjectedService(RunLevel.Startup)]
        private IToolAnalysisResults toolAnalysisResults;
        [InjectedService(RunLevel.Startup)]
        private IModificationStorage modificationStorage;
        [InjectedService(RunLevel.Startup)]
        private IReviewSystemStorage reviewSystemStorage;
        [InjectedService(RunLevel.Startup)]
        private ITaskConfigurationStorage taskConfigurationStorage;
        [InjectedService(RunLevel.Startup)]
        private ITaskPipelineStorage taskPipelineStorage;
        [InjectedService(RunLevel.Startup)]
        private ISystemStorage systemStorage;
        [InjectedService(RunLevel.Startup)]
        private IAccessRightCategoryStorage accessRightCategoryStorage;
        [InjectedService(RunLevel.Startup)]
        private IAnalyzerInformationRegistry analyzerInformationRegistry;
        [InjectedService(RunLevel.Startup)]
        private IBuildInformation buildInformation;
        [InjectedService(RunLevel.Startup)]
        private IObjectSerializer objectSerializer;
        [InjectedService(RunLevel.Startup)]
        private ILanguageStrings languageStrings;
        #endregion Dependency Injection
	}
}
