/*
 * Runs a task pipeline as a chain of scheduled tasks of one type. The first GetNextTasks call on
 * an uncreated parameter stores the pipeline state and returns a coordinator task. Later calls
 * reach GetPipelineTasks, which evaluates the definition's scripts and picks tasks that have not
 * started and whose parent and dependencies are satisfied. It claims those tasks in
 * ITaskPipelineStorage and wraps each one in a new task of the same type. When a wrapper reports
 * Executing, GetChildrenTasks returns the real task it wraps. The started and finished task ids
 * kept in storage decide what runs next and when the pipeline is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;

namespace welvanix.core.framework.services.tasks.taskPipeline
{
    #region Classes

    /// <summary>
    /// Provides the Task Pipeline Task Workflow to manage detecting and resolving dependencies of Task Pipelines.
    /// </summary>
    public sealed class TaskPipelineTaskWorkflow
        : TaskWorkflowBase<TaskPipelineTaskParameter, TaskPipelineTaskResult>
    {
        #region Methods

        /// <summary>
        /// Two cases produce children. A wrapper made by GetPipelineTasks that reports Executing
        /// returns its NextPipelineTask, the real task it runs. Otherwise, a created pipeline task
        /// with a NextPipelineTaskId looks for pipeline tasks whose ParentTaskId is that id.
        /// Anything else, such as the coordinator without a next id, has no children.
        /// </summary>
        protected override TaskConfigurationData[] GetChildrenTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter configurationParameter, TaskResultData taskResult, TaskPipelineTaskResult resultValue)
        {
            if (taskResult.TaskState == TaskStates.Executing && configurationParameter.NextPipelineTask != null)
            {
                serviceManager.GetFeature<ILogger>(true).Debug(nameof(TaskPipelineTaskWorkflow), "Starting task pipeline child task: " + configurationParameter.NextPipelineTaskId);

                // Puts the child into the pipeline's context by giving it this wrapper's
                // ContextId. The assignment changes the object held by the parameter itself.
                configurationParameter.NextPipelineTask.ContextId = taskConfiguration.ContextId;

                return new TaskConfigurationData[]
                {
                    configurationParameter.NextPipelineTask
                };
            }
            else if (configurationParameter.IsTaskPipelineCreated && !String.IsNullOrEmpty(configurationParameter.NextPipelineTaskId))
            {
                // Storage is passed as null so GetPipelineTasks fetches it itself. The next task
                // id is passed as parentTaskId so tasks nested under it can qualify.
                return GetPipelineTasks(serviceManager, taskConfiguration, configurationParameter, null, configurationParameter.NextPipelineTaskId);
            }

            return Array.Empty<TaskConfigurationData>();
        }

        /// <summary>
        /// On the first call for an uncreated pipeline, creates its stored state and returns one
        /// coordinator task. Every later call returns whichever pipeline tasks are ready to start.
        /// </summary>
        protected override TaskConfigurationData[] GetNextTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter, TaskResultData taskResult, TaskPipelineTaskResult resultValue)
        {
            var taskPipelineStorage = serviceManager.GetFeature<ITaskPipelineStorage>(true);

            #region Initialize Pipeline state

            if (!parameter.IsTaskPipelineCreated)
            {
                // A pipeline id supplied by the caller is kept; Guid.Empty means a fresh id is
                // generated.
                var taskPipelineId = parameter.TaskPipelineId != Guid.Empty
                    ? parameter.TaskPipelineId
                    : Guid.NewGuid();

                // Stored state starts with no started or finished tasks and with the initial
                // variables; the definition, notify message and schedule are stored with it.
                taskPipelineStorage.CreateTaskPipeline(
                    parameter.Definition,
                    parameter.TaskFinishedNotifyMessage,
                    new TaskPipelineStateData()
                    {
                        TaskPipelineId = taskPipelineId,
                        PipelineConfiguration = parameter.PipelineConfiguration,
                        StartedTaskIds = Array.Empty<String>(),
                        FinishedTaskIds = Array.Empty<String>(),
                        Variables = parameter.InitialVariables,
                    },
                    parameter.TaskSchedule
                );

                serviceManager.GetFeature<INotification>(true).BroadcastNotify("welvanix.taskPipelines.taskPipelineStarted", taskPipelineId);

                // The coordinator has IsTaskPipelineCreated set and no Definition,
                // NextPipelineTaskId or NextPipelineTask. Its later GetNextTasks call therefore
                // goes to GetPipelineTasks and reads the definition from storage. Parent,
                // priority, type, site and time are copied from the current task.
                return new TaskConfigurationData[]
                {
                    new TaskConfigurationData()
                    {
                        ContextId = taskPipelineId,
                        ParentTaskId = taskConfiguration.ParentTaskId,
                        Priority = taskConfiguration.Priority,
                        TaskTypeId = taskConfiguration.TaskTypeId,
                        SiteId = taskConfiguration.SiteId,
                        ScheduledTime = taskConfiguration.ScheduledTime,
                        Parameter = new TaskPipelineTaskParameter()
                        {
                            TaskPipelineId = taskPipelineId,
                            IsTaskPipelineCreated = true,
                            Definition = null,
                            TaskFinishedNotifyMessage = parameter.TaskFinishedNotifyMessage,
                            NextPipelineTask = null,
                        },
                    }
                };
            }

            #endregion Initialize Pipeline state

            return GetPipelineTasks(serviceManager, taskConfiguration, parameter, taskPipelineStorage);
        }

        /// <summary>
        /// Selects tasks whose turn has come, claims them in storage and wraps each one in a new
        /// pipeline-type task. Returns an empty array if the pipeline has failed or nothing is
        /// ready. When nothing is ready and no task is still running, it first broadcasts the
        /// finished notification.
        /// </summary>
        private TaskConfigurationData[] GetPipelineTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter, ITaskPipelineStorage? storage = null, String? parentTaskId = null)
        {
            storage ??= serviceManager.GetFeature<ITaskPipelineStorage>(true);

            var taskPipelineStatus = storage.GetTaskPipelineStatus(parameter.TaskPipelineId);
            if (taskPipelineStatus.IsFailed)
            {
                serviceManager.GetFeature<ILogger>(true).Info(GetType().Name, $"#{parameter.TaskPipelineId}# Pipeline failed -> Abort execution!");
                return Array.Empty<TaskConfigurationData>();
            }

            // Generated parameters always carry a null Definition, so the stored definition is
            // used unless the parameter brings its own.
            var pipelineDefinition = parameter.Definition ?? storage.GetPipelineDefinition(parameter.TaskPipelineId);

            var pipelineVariables = storage.GetVariables(parameter.TaskPipelineId);
            // Here "started" means executing or finished; Union drops duplicates.
            var startedTaskIds = taskPipelineStatus.ExecutingTaskIds.Union(taskPipelineStatus.FinishedTaskIds).ToArray();

            // Execute scripts in task pipeline configuration
            var currentPipelineConfiguration = buildCurrentTaskPipelineConfiguration(serviceManager, pipelineDefinition, pipelineVariables.Select(kvp => new ExpressionVariableData(kvp.Key, kvp.Value)).ToArray(), taskPipelineStatus.FinishedTaskIds);
            // currentTask is the pipeline task that this call's task wraps, matched by exact id.
            // For the coordinator it is null, and only the parent test below uses it.
            var currentTask = currentPipelineConfiguration.Tasks.FirstOrDefault(tic => String.Equals(parameter.NextPipelineTaskId, tic.TaskId));

            // A task qualifies if it has not started, if its parent is empty or is already started
            // and equals parentTaskId or the current task's parent, and if every id in its
            // FinishedTaskIds has finished. Example: with A (no parent), B (depends on A) and C
            // (parent A), the first call returns only A. Once A has finished, B qualifies, and C
            // qualifies when parentTaskId or the current task's parent is A. The started and
            // finished lookups ignore case; the parent lookup does not.
            var pipelineTaskDefinitions = currentPipelineConfiguration.Tasks
                .Where(tcc => !(startedTaskIds.Contains(tcc.TaskId, StringComparer.OrdinalIgnoreCase)) // Filter out already started tasks
                    && (String.IsNullOrEmpty(tcc.ParentTaskId) || startedTaskIds.Contains(tcc.ParentTaskId) && (String.Equals(tcc.ParentTaskId, parentTaskId, StringComparison.Ordinal) || String.Equals(currentTask?.ParentTaskId, tcc.ParentTaskId))) // Filter by parent
                    && tcc.FinishedTaskIds.All(taskId => taskPipelineStatus.FinishedTaskIds.Contains(taskId, StringComparer.OrdinalIgnoreCase)) // Filter by dependency
                )
                .ToArray();

            var pipelineTasks = new List<TaskConfigurationData>();

            if (pipelineTaskDefinitions.Length > 0)
            {
                foreach (var td in pipelineTaskDefinitions)
                {
                    // A false return is taken to mean the task was already started elsewhere, and
                    // the task is skipped rather than wrapped again.
                    if (storage.AddStartedTaskId(parameter.TaskPipelineId, td.TaskId))
                    {
                        serviceManager.GetFeature<ILogger>(true).Debug(nameof(TaskPipelineTaskWorkflow), "Adding next task pipeline child task: " + td.TaskId);

                        // The wrapper keeps this task's TaskTypeId, so it passes through this
                        // workflow again. It carries the real configuration in NextPipelineTask,
                        // together with that task's id and log messages.
                        pipelineTasks.Add(new TaskConfigurationData()
                        {
                            ContextId = parameter.TaskPipelineId,
                            ParentTaskId = taskConfiguration.ParentTaskId,
                            Priority = taskConfiguration.Priority,
                            TaskTypeId = taskConfiguration.TaskTypeId,
                            SiteId = taskConfiguration.SiteId,
                            ScheduledTime = taskConfiguration.ScheduledTime,
                            Parameter = new TaskPipelineTaskParameter()
                            {
                                TaskPipelineId = parameter.TaskPipelineId,
                                IsTaskPipelineCreated = true,
                                Definition = null,
                                TaskFinishedNotifyMessage = parameter.TaskFinishedNotifyMessage,
                                NextPipelineTaskId = td.TaskId,
                                NextPipelineTask = td.Configuration,
                                NextPipelineTaskStartLogMessage = td.StartLogMessage,
                                NextPipelineTaskFinishLogMessage = td.FinishLogMessage,
                            },
                        });
                    }
                    else
                    {
                        serviceManager.GetFeature<ILogger>(true).Debug(nameof(TaskPipelineTaskWorkflow), "Adding next task pipeline child task: Task-Context " + td.TaskId + " has already been started!");
                    }
                }
            }
            else if (startedTaskIds.Length == taskPipelineStatus.FinishedTaskIds.Length || taskPipelineStatus.IsFailed)
            {
                serviceManager.GetFeature<INotification>(true).BroadcastNotify("welvanix.taskPipelines.taskPipelineFinished", parameter.TaskPipelineId);

                if (!String.IsNullOrEmpty(parameter.TaskFinishedNotifyMessage))
                {
                    // The optional custom notification carries the variables read at the start of
                    // this call.
                    serviceManager.GetFeature<INotification>(true).BroadcastNotify(parameter.TaskFinishedNotifyMessage, pipelineVariables);
                }
            }

            return pipelineTasks.ToArray();
        }

        protected override TaskConfigurationData? AdaptRescheduledTaskConfiguration(TaskConfigurationData taskConfiguration)
        {
            return null; // Don't reschedule Task Pipelines
        }

        #endregion Methods

        #region Private Methods

        /// <summary>
        /// Builds the definition as it stands now. The stored variables plus those of every
        /// registered expression environment, and the merged functions of all environments, are
        /// used to run the property scripts. They are then used to resolve the remaining variables
        /// and to check dependencies against the finished task ids.
        /// </summary>
        private TaskPipelineDefinitionData buildCurrentTaskPipelineConfiguration(ServiceManager serviceManager, TaskPipelineDefinitionData taskPipelineDefinition, ExpressionVariableData[] pipelineVariables, String[] finishedTaskIds)
        {
            var objectSerializer = serviceManager.GetFeature<IObjectSerializer>(true);
            var clone = serviceManager.GetFeature<IClone>(true);
            // Initialize an expression evaluator and environments
            var expressionEvaluator = serviceManager.GetFeature<IExpressionEvaluator>(true);
            var taskPipelineExpressionEnvironmentRegistry = serviceManager.GetFeature<ITaskPipelineExpressionEnvironmentRegistry>(true);

            var variables = new List<ExpressionVariableData>(pipelineVariables);
            var functions = new Dictionary<String, Func<IExpressionEvaluationEnvironment, Object?[], Object?>>();

            foreach (var ee in taskPipelineExpressionEnvironmentRegistry.GetTaskPipelineExpressionEnvironments())
            {
                // An environment that returns null variables or functions adds nothing.
                variables.AddRange(ee.GetVariables(taskPipelineDefinition) ?? Array.Empty<ExpressionVariableData>());
                functions = functions.Merge(ee.GetFunctions(taskPipelineDefinition) ?? new Dictionary<String, Func<IExpressionEvaluationEnvironment, Object?[], Object?>>());
            }

            // Update task pipeline configuration
            taskPipelineDefinition = taskPipelineDefinition.ExecutePropertyScripts(clone, expressionEvaluator, ref variables, functions);
            // Execute open scripts in task pipeline configuration and validate task dependency
            taskPipelineDefinition.ResolveTaskPipelineVariables(objectSerializer, expressionEvaluator, variables.ToArray(), functions, finishedTaskIds);

            return taskPipelineDefinition;
        }

        #endregion Private Methods
    }

    #endregion Classes
}
