/*
 * Builds and schedules tool collections. Each requested tool id is licence-checked and turned into
 * a task pipeline context by the tool manager, and the contexts are combined into one pipeline
 * definition and one set of input variables, saved as a single root task. Combining runs in two
 * passes: mergeTools unites tasks that share a TaskId, then mergeTaskPipelineTasks fuses tasks of
 * the same type, site and predecessor set when a handler in taskParametersMerges can combine their
 * parameters. The public methods then read and update the schedule stored in that root task's
 * parameter, list executing collections and cancel them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.suite.core.interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.tasks;
using welvanix.suite.core.data;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.communication;
using welvanix.suite.core.extensions;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.core.services
{
	public sealed class ToolControllerService : welvanix.core.framework.services.Service, welvanix.suite.core.interfaces.IToolController, welvanix.core.framework.interfaces.services.IFeature
	{
		#region Constructors

		public ToolControllerService()
		{
			// Maps a task type id to the handler that combines two parameter objects of that type.
			// A handler returns null when the two cannot be combined, and task types without an
			// entry are never fused by parameter.
			taskParametersMerges = new Dictionary<string, Func<object, object, object>>()
			{
				{ "welvanix.analyzer.system", mergeAnalysisTaskParameters },
				{ "welvanix.scanner.system", mergeResourceScanTaskParameters }
			};
		}

		#endregion

		#region Methods

		/// <summary>
		/// Folds several tools' contexts into one. Tasks with the same TaskId are merged into the
		/// first instance, input variables with the same key are combined, and pipeline types are
		/// OR-ed together. The task list then gets the type-based merge in mergeTaskPipelineTasks.
		/// The first instance of each task is modified in place, not copied.
		/// </summary>
		private ToolTaskPipelineContextData mergeTools(ToolTaskPipelineContextData[] toolTaskPipelineContexts)
		{
			var taskDictionary = new Dictionary<string, TaskPipelineTaskItemConfigurationData>();
			var globalVariablesDictionary = new Dictionary<string, object>();

			var pipelineType = 0;

			foreach (var toolTaskPipelineContext in toolTaskPipelineContexts)
			{
				// Pipeline types combine as bit flags, so types 1 and 2 give 3.
				pipelineType |= toolTaskPipelineContext.TaskPipelineDefinition.PipelineType;

				foreach (var task in toolTaskPipelineContext.TaskPipelineDefinition.Tasks)
				{
					TaskPipelineTaskItemConfigurationData existingTaskPipelineTaskItemConfiguration;

					// A TaskId already seen in an earlier tool's definition absorbs the later
					// task's settings. Otherwise the task becomes the first instance for that id.
					if (taskDictionary.TryGetValue(task.TaskId, out existingTaskPipelineTaskItemConfiguration))
					{
						mergeTasks(existingTaskPipelineTaskItemConfiguration, task);
					}
					else
					{
						taskDictionary[task.TaskId] = task;
					}
				}

				foreach (var inputVariable in toolTaskPipelineContext.InputVariables)
				{
					object existingValue;

					if (globalVariablesDictionary.TryGetValue(inputVariable.Key, out existingValue))
					{
						// For value types the later tool's value replaces the earlier one, so the
						// last tool wins for numbers, booleans and similar values.
						if (existingValue is ValueType)
						{
							existingValue = inputVariable.Value;
						}
						else
						{
							// Other values are round-tripped through JSON so they can be merged as
							// tokens, with arrays merged index by index. When the existing value
							// serializes to a plain JSON value such as a string, the cast to
							// JContainer yields null and the earlier value stays unchanged.
							var existingJToken = JsonConvert.DeserializeObject<JToken>(JsonConvert.SerializeObject(existingValue));
							var inputJToken = JsonConvert.DeserializeObject<JToken>(JsonConvert.SerializeObject(inputVariable.Value));

							(existingJToken as JContainer)?.Merge(inputJToken, new JsonMergeSettings
							{
								MergeArrayHandling = MergeArrayHandling.Merge
							});

							// Deserializing without a target type means complex values come back
							// as Newtonsoft JSON objects or arrays, not as their original types.
							existingValue = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(existingJToken));
						}
					}
					else
					{
						existingValue = inputVariable.Value;
					}

					globalVariablesDictionary[inputVariable.Key] = existingValue;
				}
			}

			return new ToolTaskPipelineContextData
			{
				TaskPipelineDefinition = new TaskPipelineDefinitionData
				{
					PipelineType = pipelineType,
					Tasks = mergeTaskPipelineTasks(taskDictionary.Values.ToArray())
				},
				InputVariables = globalVariablesDictionary
			};
		}

		/// <summary>
		/// Folds a later task with the same TaskId into the existing one. Names are joined with ".
		/// " and descriptions with " ", skipping duplicates through mergeLanguageStrings. Ratio
		/// takes the larger value, each log message keeps the first non-null one, predecessor ids
		/// are united, and the later task's variable expressions overwrite those with the same key.
		/// If the task type has a handler and it returns a result, that result replaces the
		/// parameter. A null result leaves the existing parameter in place.
		/// </summary>
		private void mergeTasks(TaskPipelineTaskItemConfigurationData existingTaskPipelineTaskItemConfiguration, TaskPipelineTaskItemConfigurationData taskPipelineTaskConfiguration)
		{
			existingTaskPipelineTaskItemConfiguration.Name = mergeLanguageStrings(existingTaskPipelineTaskItemConfiguration.Name, taskPipelineTaskConfiguration.Name, ". ");
			existingTaskPipelineTaskItemConfiguration.Description = mergeLanguageStrings(existingTaskPipelineTaskItemConfiguration.Description, taskPipelineTaskConfiguration.Description, " ");

			existingTaskPipelineTaskItemConfiguration.Ratio = Math.Max(existingTaskPipelineTaskItemConfiguration.Ratio, taskPipelineTaskConfiguration.Ratio);

			existingTaskPipelineTaskItemConfiguration.StartLogMessage = existingTaskPipelineTaskItemConfiguration.StartLogMessage ?? taskPipelineTaskConfiguration.StartLogMessage;
			existingTaskPipelineTaskItemConfiguration.FinishLogMessage = existingTaskPipelineTaskItemConfiguration.FinishLogMessage ?? taskPipelineTaskConfiguration.FinishLogMessage;

			existingTaskPipelineTaskItemConfiguration.FinishedTaskIds = existingTaskPipelineTaskItemConfiguration.FinishedTaskIds.Union(taskPipelineTaskConfiguration.FinishedTaskIds).Distinct().ToArray();

			object mergedTaskParameter;
			Func<object, object, object> mergeHandler;

			foreach (var expression in taskPipelineTaskConfiguration.VariableCalculationExpressions)
			{
				existingTaskPipelineTaskItemConfiguration.VariableCalculationExpressions[expression.Key] = expression.Value;
			}

			// Only the existing task's TaskTypeId selects the handler; the later task's type is
			// not checked.
			if (taskParametersMerges.TryGetValue(existingTaskPipelineTaskItemConfiguration.Configuration.TaskTypeId, out mergeHandler))
			{
				mergedTaskParameter = mergeHandler(existingTaskPipelineTaskItemConfiguration.Configuration.Parameter, taskPipelineTaskConfiguration.Configuration.Parameter);

				if (mergedTaskParameter != null)
				{
					var finishedTaskIds = existingTaskPipelineTaskItemConfiguration.FinishedTaskIds.Union(taskPipelineTaskConfiguration.FinishedTaskIds).Distinct(StringComparer.Ordinal).ToArray();

					existingTaskPipelineTaskItemConfiguration.FinishedTaskIds = finishedTaskIds;

					existingTaskPipelineTaskItemConfiguration.Configuration.Parameter = mergedTaskParameter;

					foreach (var expression in taskPipelineTaskConfiguration.VariableCalculationExpressions)
					{
						string existingVariableExpression;

						if (existingTaskPipelineTaskItemConfiguration.VariableCalculationExpressions.TryGetValue(expression.Key, out existingVariableExpression) && !existingVariableExpression.Equals(expression.Value))
						{
							LogError($"The variable expressions for the result property '{expression.Key}' are different between the tasks {existingTaskPipelineTaskItemConfiguration.TaskId} and {expression.Key}: '{existingVariableExpression}' != '{expression.Value}'");
						}

						existingTaskPipelineTaskItemConfiguration.VariableCalculationExpressions[expression.Key] = expression.Value;
					}
				}
			}
		}

		/// <summary>
		/// Joins two language strings into a composite with the joinedLanguageStringId id, avoiding
		/// repeats. A null side yields the other side, and equal plain ids keep the existing
		/// string. A new id already present anywhere inside an existing composite is dropped.
		/// Example: names with ids 10 and 11 give joined(10, ". ", 11), and merging id 10 into that
		/// again finds 10 in the collected ids and returns the composite unchanged.
		/// </summary>
		private LanguageStringData mergeLanguageStrings(LanguageStringData existingLanguageString, LanguageStringData newLanguageString, string separator)
		{
			if (newLanguageString == null)
			{
				return existingLanguageString;
			}
			else if (existingLanguageString == null)
			{
				return newLanguageString;
			}

			// Two composites share the id joinedLanguageStringId without being equal, so they fall
			// through to the tree search instead of counting as identical.
			if (existingLanguageString.Id == newLanguageString.Id && existingLanguageString.Id != joinedLanguageStringId)
			{
				return existingLanguageString;
			}

			var allExistingObjectIds = collectLanguageStringIds(new HashSet<int>(), existingLanguageString);
			if (allExistingObjectIds.Contains(newLanguageString.Id))
			{
				LogDebug($"Duplicate language string recognised: {newLanguageString.Id}");
				return existingLanguageString;
			}

			return joinedLanguageStringId.ToLanguageString(existingLanguageString, separator, newLanguageString);
		}

		/// <summary>
		/// Walks a composite recursively and adds every id to ids, including the composite ids
		/// themselves. It only descends into composites whose parameters have the layout [language
		/// string, separator string, language string].
		/// </summary>
		private HashSet<int> collectLanguageStringIds(HashSet<int> ids, LanguageStringData languageString)
		{
			ids.Add(languageString.Id);

			if (languageString.Id == joinedLanguageStringId)
			{
				if (languageString.Parameters?.Length == 3)
				{
					var languageString0 = languageString.Parameters[0] as LanguageStringData;
					var separator = languageString.Parameters[1] as string;
					var languageString2 = languageString.Parameters[2] as LanguageStringData;

					if (languageString0 != null && separator != null && languageString2 != null)
					{
						collectLanguageStringIds(ids, languageString0);
						collectLanguageStringIds(ids, languageString2);
					}
				}
			}

			return ids;
		}

		/// <summary>
		/// Second merge pass. Tasks fuse when they have the same TaskTypeId, the same SiteId and
		/// the same set of predecessor ids, and the type's handler returns a result. A fused task
		/// is built on a JSON round-trip copy, gets a TaskId such as "a+b", has its names and
		/// descriptions joined by newlines, takes the merged parameter and moves to the end of the
		/// list. Tasks with no handler, or whose handler returns null, are appended unchanged.
		/// </summary>
		private TaskPipelineTaskItemConfigurationData[] mergeTaskPipelineTasks(TaskPipelineTaskItemConfigurationData[] tasks)
		{
			var result = new List<TaskPipelineTaskItemConfigurationData>();

			foreach (var task in tasks)
			{
				// Predecessor ids are compared as sets, each containing the other. So ["x","y"]
				// matches ["y","x"], while ["x"] does not match ["x","y"].
				var existingTask = result.FirstOrDefault(t => string.Equals(t.Configuration.TaskTypeId, task.Configuration.TaskTypeId) && object.Equals(t.Configuration.SiteId, task.Configuration.SiteId) && t.FinishedTaskIds.All(id => task.FinishedTaskIds.Contains(id)) && task.FinishedTaskIds.All(id => t.FinishedTaskIds.Contains(id)));

				if (existingTask != null)
				{
					object mergedTaskParameter;
					Func<object, object, object> mergeHandler;

					if (taskParametersMerges.TryGetValue(existingTask.Configuration.TaskTypeId, out mergeHandler))
					{
						mergedTaskParameter = mergeHandler(existingTask.Configuration.Parameter, task.Configuration.Parameter);

						if (mergedTaskParameter != null)
						{
							var finishedTaskIds = existingTask.FinishedTaskIds.Union(task.FinishedTaskIds).Distinct(StringComparer.Ordinal).ToArray();

							// The matched entry is removed before its copy is added back, so the
							// list never holds both versions.
							result.Remove(existingTask);

							// Works on a round-trip copy so that the renaming and
							// re-parameterising leave the instance passed in untouched.
							existingTask = convert<TaskPipelineTaskItemConfigurationData>(existingTask);

							existingTask.FinishedTaskIds = finishedTaskIds;

							existingTask.TaskId += "+" + task.TaskId;

							existingTask.Name = existingTask.Name.Join(Environment.NewLine, task.Name);
							existingTask.Description = existingTask.Description.Join(Environment.NewLine, task.Description);

							existingTask.Configuration.Parameter = mergedTaskParameter;

							foreach (var expression in task.VariableCalculationExpressions)
							{
								string existingVariableExpression;

								if (existingTask.VariableCalculationExpressions.TryGetValue(expression.Key, out existingVariableExpression) && !existingVariableExpression.Equals(expression.Value))
								{
									LogError($"The variable expressions for the result property '{expression.Key}' are different between the tasks {existingTask.TaskId} and {expression.Key}: '{existingVariableExpression}' != '{expression.Value}'");
								}

								existingTask.VariableCalculationExpressions[expression.Key] = expression.Value;
							}

							result.Add(existingTask);

							continue;
						}
					}
				}

				result.Add(task);
			}

			return result.ToArray();
		}

		/// <summary>
		/// Combines two analyzer task parameters when they refer to the same scan and analysis. A
		/// null AnalysisId on the later parameter still counts as matching; any other mismatch
		/// returns null and the tasks stay separate. The analyzer id lists become unions of both
		/// parameters, and AnalyzerConfiguration is the merged object. The pipeline, task, scan and
		/// analysis ids come from the existing parameter.
		/// </summary>
		private object mergeAnalysisTaskParameters(dynamic existingTaskParameter, dynamic nextTaskParameter)
		{
			string existingAnalysisIdJson;
			string nextAnalysisIdJson;
			JObject existingTaskJObject;
			JObject nextTaskJObject;

			string log;

			existingAnalysisIdJson = JsonConvert.SerializeObject(existingTaskParameter.AnalysisId);
			nextAnalysisIdJson = JsonConvert.SerializeObject(nextTaskParameter.AnalysisId);

			// The comparison is on serialized JSON text, so 5 and 5 match while 5 and "5" differ.
			var analysisIdsDiffer = !existingAnalysisIdJson.Equals(nextAnalysisIdJson, StringComparison.Ordinal) && nextAnalysisIdJson != "null";

			// ScanIds must match exactly, and two null ScanIds also count as a match.
			if (analysisIdsDiffer || !JsonConvert.SerializeObject(existingTaskParameter.ScanId).Equals(JsonConvert.SerializeObject(nextTaskParameter.ScanId), StringComparison.Ordinal))
			{
				return null;
			}

			existingTaskJObject = JObject.Parse(JsonConvert.SerializeObject(existingTaskParameter));
			nextTaskJObject = JObject.Parse(JsonConvert.SerializeObject(nextTaskParameter));

			log = $"Merge(existingTaskParameter = {JsonConvert.SerializeObject(existingTaskJObject, Formatting.Indented)},{Environment.NewLine}nextTaskParameter = {JsonConvert.SerializeObject(nextTaskJObject, Formatting.Indented)}){Environment.NewLine}";

			// Merges the existing parameter into the later one. Array properties become unions,
			// and scalar properties take the existing parameter's values.
			nextTaskJObject.Merge(existingTaskJObject, new JsonMergeSettings
			{
				MergeArrayHandling = MergeArrayHandling.Union
			});

			// The JValue casts need each parameter to be a JObject whose members are JSON values.
			// A missing ScanId or AnalysisId reads as null and becomes 0.
			var pipelineId = ((JValue)existingTaskParameter.PipelineId).Value;
			var pipelineTaskId = ((JValue)existingTaskParameter.PipelineTaskId).Value;
			var scanId = ((JValue)existingTaskParameter.ScanId)?.Value ?? 0;
			object analysisId = ((JValue)existingTaskParameter.AnalysisId)?.Value ?? 0;
			var systemAnalyzerIds = nextTaskJObject["SystemAnalyzerIds"];
			var topDownAnalyzerIds = nextTaskJObject["TopDownAnalyzerIds"];
			var bottomUpAnalyzerIds = nextTaskJObject["BottomUpAnalyzerIds"];
			var aclAnalyzerIds = nextTaskJObject["AclAnalyzerIds"];
			var analyzerConfiguration = nextTaskJObject["AnalyzerConfiguration"];

			dynamic resultTaskParameter = new
			{
				PipelineId = pipelineId,
				PipelineTaskId = pipelineTaskId,
				ScanId = scanId,
				AnalysisId = analysisId,
				AnalyzerConfiguration = analyzerConfiguration,

				SystemAnalyzerIds = systemAnalyzerIds,
				TopDownAnalyzerIds = topDownAnalyzerIds,
				BottomUpAnalyzerIds = bottomUpAnalyzerIds,
				AclAnalyzerIds = aclAnalyzerIds
			};

			log += $"result = {JsonConvert.SerializeObject(existingTaskJObject, Formatting.Indented)}";

			LogDebug(log);

			return resultTaskParameter;
		}

		/// <summary>
		/// Combines two scanner task parameters only when their AnalyzerConfiguration dictionaries
		/// agree. A key present in both must have identical JSON text, otherwise null is returned;
		/// keys found only in the later one are added. All other fields come from the existing
		/// parameter, with defaults for missing values: false for OverwriteFileSystemScanDepth, 6
		/// for both depths, 0 for ids, user and scan mode, and an empty array for entry points.
		/// </summary>
		private object mergeResourceScanTaskParameters(dynamic existingTaskParameter, dynamic nextTaskParameter)
		{
			Dictionary<string, object> data1 = convert<Dictionary<string, object>>(existingTaskParameter.AnalyzerConfiguration);
			Dictionary<string, object> data2 = convert<Dictionary<string, object>>(nextTaskParameter.AnalyzerConfiguration);

			if (data2 != null)
			{
				if (data1 == null)
				{
					data1 = data2;
				}
				else
				{
					foreach (var data2Setting in data2)
					{
						object existingData1Setting;

						if (data1.TryGetValue(data2Setting.Key, out existingData1Setting))
						{
							// Example: {"depth":3} against {"depth":3} passes, while {"depth":3}
							// against {"depth":4} returns null.
							if (object.Equals(JsonConvert.SerializeObject(existingData1Setting), JsonConvert.SerializeObject(data2Setting.Value)))
							{
							}
							else
							{
								return null;
							}
						}
						else
						{
							data1[data2Setting.Key] = data2Setting.Value;
						}
					}
				}
			}

			var pipelineId = ((JValue)existingTaskParameter.PipelineId).Value;
			var pipelineTaskId = ((JValue)existingTaskParameter.PipelineTaskId).Value;
			var userId = ((JValue)existingTaskParameter.UserId)?.Value ?? 0;
			var scanMode = ((JValue)existingTaskParameter.ScanMode)?.Value ?? 0;
			var originalScanId = ((JValue)existingTaskParameter.OriginalScanId)?.Value ?? 0;
			// When the entry points are a JSON array, the JValue cast inside convert fails and
			// they are deserialized as RelativeSystemEntryPointData[] instead.
			object relativeSystemEntryPoints = convert(existingTaskParameter.RelativeSystemEntryPoints, new RelativeSystemEntryPointData[0]);
			var overwriteFileSystemScanDepth = ((JValue)existingTaskParameter.OverwriteFileSystemScanDepth)?.Value ?? (object)false;
			var fileSystemScanDepth = ((JValue)existingTaskParameter.FileSystemScanDepth)?.Value ?? (object)6;
			var fileSystemStorageDepth = ((JValue)existingTaskParameter.FileSystemStorageDepth)?.Value ?? (object)6;
			object scanId = ((JValue)existingTaskParameter.ScanId)?.Value ?? 0;
			object analysisId = ((JValue)existingTaskParameter.AnalysisId)?.Value ?? 0;

			return new
			{
				PipelineId = pipelineId,
				PipelineTaskId = pipelineTaskId,
				UserId = userId,
				ScanMode = scanMode,
				OriginalScanId = originalScanId,
				RelativeSystemEntryPoints = relativeSystemEntryPoints,
				OverwriteFileSystemScanDepth = overwriteFileSystemScanDepth,
				FileSystemScanDepth = fileSystemScanDepth,
				FileSystemStorageDepth = fileSystemStorageDepth,

				ScanId = scanId,
				AnalysisId = analysisId,
				AnalyzerConfiguration = data1
			};
		}

		/// <summary>
		/// Returns a JSON scalar's value, or defaultValue when value is null or holds null. A value
		/// that isn't a JValue throws on the cast and is then serialized and deserialized as
		/// TValue. If that also fails, a string input comes back as is and anything else as its
		/// JSON text.
		/// </summary>
		[DebuggerStepThrough]
		private object convert<TValue>(object value, TValue defaultValue)
		{
			try
			{
				return (object)((JValue)value)?.Value ?? (object)defaultValue;
			}
			catch
			{
				var valueJSon = objectSerializer.Serialize<object>(value, true);

				try
				{
					return objectSerializer.Deserialize<TValue>(valueJSon, true);
				}
				catch
				{
					if (value is string)
					{
						return (string)value;
					}

					return valueJSon;
				}
			}
		}

		/// <summary>
		/// Concatenates two arrays and removes duplicates by default equality, treating a null
		/// array as empty. Example: [1,2] and [2,3] give [1,2,3], and two nulls give an empty
		/// array.
		/// </summary>
		private T[] mergeArray<T>(T[] array1, T[] array2)
		{
			if (array1 == null && array2 == null)
			{
				return new T[0];
			}
			else if (array1 != null && array2 == null)
			{
				return array1;
			}
			else if (array1 == null)
			{
				return array2;
			}

			var result = new List<T>(array1);

			result.AddRange(array2);

			return result.Distinct().ToArray();
		}

		/// <summary>
		/// Converts by a JSON round trip, which yields a new object graph. A null input serializes
		/// to "null" and gives default(T).
		/// </summary>
		private T convert<T>(object data)
		{
			return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(data));
		}

		#endregion

		#region IToolController

		/// <summary>
		/// Checks licences, merges the tools' pipeline contexts and stores one root task for the
		/// collection. A manual start gets the high priority and DateTime.MinValue as its scheduled
		/// time. Otherwise the task gets the normal priority and the schedule's start time.
		/// </summary>
		public void StartToolCollection(int userId, Guid toolCollectionId, string[] toolIds, string name, string description,  object toolConfiguration, string toolsFinishedNotifyMessage, bool isManuallyStarted = false, TaskScheduleData taskSchedule = null)
		{
			// A tool passes if either its id or its legacy id is licensed. One unlicensed tool
			// rejects the whole collection before anything is built or stored.
			if (toolIds.Any(toolId => !licenseStorage.IsLicensed(toolId) && !licenseStorage.IsLicensed(toolId.ToLegacyToolId())))
			{
				throw new InvalidOperationException("At least one tool id is not licensed!");
			}

			var toolTaskPipelineContexts = toolIds.Select(toolId => (ToolTaskPipelineContextData)toolManager.BuildTaskPipelineContext(userId, toolId, toolConfiguration)).ToArray();

			var mergedToolTaskPipelineContexts = mergeTools(toolTaskPipelineContexts);

			mergedToolTaskPipelineContexts.TaskPipelineDefinition.Name = name.ToLanguageString();
			mergedToolTaskPipelineContexts.TaskPipelineDefinition.Description = description.ToLanguageString();

			// Without a fresh id, the cleanup below would match every root task whose schedule id
			// is also empty.
			if (taskSchedule?.Id.Equals(Guid.Empty) == true)
			{
				taskSchedule.Id = Guid.NewGuid();
			}

			// When no schedule is passed, a default one is used, and its id decides which existing
			// root tasks the cleanup below matches.
			taskSchedule = taskSchedule ?? new TaskScheduleData();

			// Deletes the waiting root tasks of every context whose root task carries the same
			// schedule id. Contexts with an empty ContextId are skipped, and each context is
			// handled once.
			foreach (var contextId in taskConfigurationStorage.GetTasks().Where(tc => tc.TaskTypeId == "welvanix.taskPipeline.root" && tc.Parameter is TaskPipelineTaskParameter && taskSchedule.Id.Equals(((TaskPipelineTaskParameter)tc.Parameter).TaskSchedule?.Id)).Select(tc => tc.ContextId).Where(contextId => !contextId.Equals(Guid.Empty)).Distinct().ToArray())
			{
				taskConfigurationStorage.DeleteWaitingRootTasks(contextId);
			}

			taskConfigurationStorage.SaveNewTasks(new[]
			{
				new TaskConfigurationData
				{
					// The collection id is both the context id and the pipeline id, and the
					// schedule methods below look the task up by this context id.
					ContextId = toolCollectionId,
					TaskTypeId = "welvanix.taskPipeline.root",
					Priority = isManuallyStarted ? highTaskPipelinePriority : normalTaskPipelinePriority,
					SiteId = 0,
					ScheduledTime = isManuallyStarted ? DateTime.MinValue : taskSchedule.StartUtcTime,
					Parameter = new TaskPipelineTaskParameter
					{
						TaskPipelineId = toolCollectionId,
						IsTaskPipelineCreated = false,
						TaskFinishedNotifyMessage = toolsFinishedNotifyMessage,
						PipelineConfiguration = new TaskPipelineConfigurationData
						{
							PipelineConfiguration = toolConfiguration,
							ToolIds = toolIds,
							UserId = userId
						},
						Definition = mergedToolTaskPipelineContexts.TaskPipelineDefinition,
						InitialVariables = mergedToolTaskPipelineContexts.InputVariables,
						TaskSchedule = taskSchedule
					}
				}
			});
		}

		/// <summary>
		/// Replaces the schedule stored in the collection's root task and moves its scheduled time
		/// to the schedule's start. Returns false without changes when the collection has no root
		/// task or more than one.
		/// </summary>
		public bool SetToolSchedule(Guid toolCollectionId, TaskScheduleData schedule)
		{
			var tasks = taskConfigurationStorage.GetTasks(contextIds: new[] { toolCollectionId }).Where(t => t.TaskTypeId.Equals("welvanix.taskPipeline.root") && (t.Parameter is TaskPipelineTaskParameter)).ToArray();

			if (tasks.Length != 1)
			{
				return false;
			}

			var task = tasks[0];

			((TaskPipelineTaskParameter)task.Parameter).TaskSchedule = schedule;
			task.ScheduledTime = schedule.StartUtcTime;

			taskConfigurationStorage.UpdateTask(task);

			return true;
		}

		/// <summary>
		/// Returns null in the same cases where SetToolSchedule returns false.
		/// </summary>
		public TaskScheduleData GetToolSchedule(Guid toolCollectionId)
		{
			var tasks = taskConfigurationStorage.GetTasks(contextIds: new[] { toolCollectionId }).Where(t => t.TaskTypeId.Equals("welvanix.taskPipeline.root") && (t.Parameter is TaskPipelineTaskParameter)).ToArray();

			if (tasks.Length != 1)
			{
				return null;
			}

			return ((TaskPipelineTaskParameter)tasks[0].Parameter).TaskSchedule;
		}

		/// <summary>
		/// Lists each collection's schedule occurrences that fall within intervalStartTime and
		/// intervalEndTime. A recurring schedule that starts before the interval is first moved
		/// forward to its next occurrence from intervalStartTime. Computed occurrences are only
		/// included when includeCalculated is set. Collections without a root task map to null, and
		/// those with no occurrence in range map to an empty array.
		/// </summary>
		public Dictionary<Guid, TaskScheduleData[]> GetToolsSchedules(Guid[] toolCollectionIds, DateTime intervalStartTime, DateTime intervalEndTime, bool includeCalculated)
		{
			// Distinct by ContextId keeps the first root task per collection, so ToDictionary does
			// not throw on a repeated context.
			var result = taskConfigurationStorage.GetTasks(contextIds: toolCollectionIds).Where(t => t.TaskTypeId.Equals("welvanix.taskPipeline.root") && (t.Parameter is TaskPipelineTaskParameter)).Distinct(new TaskConfigurationContextEqualityComparer()).ToDictionary(tc => tc.ContextId, tc => new TaskScheduleData[] { ((TaskPipelineTaskParameter)tc.Parameter).TaskSchedule });

			System.Threading.Tasks.Parallel.ForEach(toolCollectionIds, toolCollectionId =>
			{
				var schedules = new List<TaskScheduleData>();

				TaskScheduleData[] contextSchedules;
				// The parallel workers share the dictionary, so every read and write of it happens
				// under this lock.
				lock (result)
				{
					if (!result.TryGetValue(toolCollectionId, out contextSchedules) || contextSchedules == null || contextSchedules.Length == 0)
					{
						result.Add(toolCollectionId, null);

						return;
					}
				}

				var contextSchedule = contextSchedules[0];

				// A non-recurring schedule (frequency 0) that starts before the interval is not
				// advanced, so the loop below doesn't run and the collection gets an empty array.
				if (contextSchedule.StartUtcTime < intervalStartTime && contextSchedule.ScheduleFrequency != 0)
				{
					contextSchedule.StartUtcTime = contextSchedule.CalculateNextScheduledTime(contextSchedule.StartUtcTime, intervalStartTime);
					contextSchedule.Type = computedScheduleType;
				}

				// Only the stored occurrence can keep its original type, because each advance
				// marks the schedule computed. With includeCalculated false, at most one
				// occurrence is therefore returned.
				while (contextSchedule.StartUtcTime >= intervalStartTime && contextSchedule.StartUtcTime <= intervalEndTime && (contextSchedule.Type == realTimeScheduleType || includeCalculated))
				{
					schedules.Add(clone.CloneObject(contextSchedule));

					// The reference time lies 10 seconds past the current start, so the next
					// calculation begins beyond the occurrence just recorded. Each occurrence is
					// cloned before this shared schedule object is advanced.
					contextSchedule.StartUtcTime = contextSchedule.CalculateNextScheduledTime(contextSchedule.StartUtcTime, contextSchedule.StartUtcTime.AddSeconds(10));
					contextSchedule.Type = computedScheduleType;
				}

				lock (result)
				{
					result[toolCollectionId] = schedules.ToArray();
				}
			});

			return result;
		}

		/// <summary>
		/// Filters task states by the value realTimeScheduleType, then keeps only root pipeline
		/// tasks.
		/// </summary>
		public TaskConfigurationData[] GetScheduledPipelineTaskConfigurations()
		{
			return taskConfigurationStorage.GetTasks(taskStates: new[] { realTimeScheduleType }).Where(t => t.TaskTypeId.Equals("welvanix.taskPipeline.root") && (t.Parameter is TaskPipelineTaskParameter)).ToArray();
		}

		public ToolCollectionStartInfoData[] GetExecutingToolCollections()
		{
			// IsManuallyStarted is derived from the task having highTaskPipelinePriority, the
			// priority StartToolCollection gives to manual starts.
			return taskConfigurationStorage.GetTasks(taskStates: new[] { TaskStates.Executing }, onlyRootTasks: true).Where(t => t.TaskTypeId == "welvanix.taskPipeline.root" && t.Parameter is TaskPipelineTaskParameter)
				.Select(t => (task: t, parameter: (TaskPipelineTaskParameter)t.Parameter))
				.Select(t => new ToolCollectionStartInfoData { Id = t.task.ContextId, IsManuallyStarted = t.task.Priority == highTaskPipelinePriority, StartTime = t.task.ScheduledTime, ToolIds = (t.parameter.PipelineConfiguration as TaskPipelineConfigurationData)?.ToolIds, FinishedNotifyMessage = t.parameter.TaskFinishedNotifyMessage }).ToArray();
		}

		public void CancelToolCollectionExecution(Guid toolCollectionId)
		{
			notification.BroadcastNotify("welvanix.tasks.taskContextCanceled", toolCollectionId);
			taskConfigurationStorage.DeleteActiveContextTasks(toolCollectionId);
		}

		#endregion

		#region IService

		protected override void Load()
		{
			base.Load();

			// Registers this instance as the RPC feature under the name
			// "welvanix.suite.toolController".
			rpcFeatureRegistration.RegisterRpcFeature("welvanix.suite.toolController", () => this, true, false);
		}

		#endregion

		#region TaskConfigurationContextEqualityComparer

		/// <summary>
		/// Treats two task configurations as equal when they have the same runtime type and
		/// ContextId. The hash uses only ContextId, so Distinct keeps one task per context.
		/// </summary>
		private sealed class TaskConfigurationContextEqualityComparer : IEqualityComparer<welvanix.core.framework.data.tasks.TaskConfigurationData>
		{
			public bool Equals(welvanix.core.framework.data.tasks.TaskConfigurationData x, welvanix.core.framework.data.tasks.TaskConfigurationData y)
			{
				if (ReferenceEquals(x, y))
				{
					return true;
				}
				if (ReferenceEquals(x, null))
				{
					return false;
				}
				if (ReferenceEquals(y, null))
				{
					return false;
				}
				if (x.GetType() != y.GetType())
				{
					return false;
				}

				return x.ContextId.Equals(y.ContextId);
			}

			public int GetHashCode(welvanix.core.framework.data.tasks.TaskConfigurationData obj)
			{
				return obj.ContextId.GetHashCode();
			}
		}

		#endregion

		#region Fields

		/// <summary>
		/// Language string id that marks a composite built from two language strings and a
		/// separator.
		/// </summary>
		private const int joinedLanguageStringId = 2;

		/// <summary>
		/// Schedule type kept by an occurrence that was never advanced;
		/// GetScheduledPipelineTaskConfigurations also uses this value as a task state filter.
		/// </summary>
		private const int realTimeScheduleType = 1;

		/// <summary>
		/// Schedule type given to occurrences calculated by advancing a recurring schedule.
		/// </summary>
		private const int computedScheduleType = 2;

		/// <summary>
		/// Priority for manually started collections; GetExecutingToolCollections reads it back to
		/// flag manual starts.
		/// </summary>
		private const short highTaskPipelinePriority = 300;

		/// <summary>
		/// Priority for collections started by their schedule.
		/// </summary>
		private const short normalTaskPipelinePriority = 1300;

		private readonly Dictionary<string, Func<object, object, object>> taskParametersMerges;

		[InjectedService(RunLevel.Load)]
		private INotification notification = null;

		[InjectedService(RunLevel.Startup)]
		private ITaskConfigurationStorage taskConfigurationStorage = null;

		[InjectedService(RunLevel.Load)]
		private IToolManager toolManager = null;

		[InjectedService(RunLevel.Startup)]
		private ILicenseStorage licenseStorage = null;

		[InjectedService(RunLevel.Load)]
		private IRpcFeatureRegistration rpcFeatureRegistration = null;

		[InjectedService(RunLevel.Load)]
		private IClone clone = null;

		[InjectedService(RunLevel.Load)]
		private IObjectSerializer objectSerializer = null;

		[InjectedService(RunLevel.Load)]
		private IExpressionEvaluator expressionEvaluator = null;

		#endregion
	}
}
