/*
 * Drives task and task pipeline storage from a client service manager over the in-memory bus. The
 * first test walks a parent task that pauses and spawns a child through ParentWorkflow. The parent
 * waits while the child runs and is handed out again with its earlier result once the child
 * succeeds; the test then updates pipeline progress directly. The second test plays the task
 * engine itself: it loops over due tasks, runs the pipeline executor for the pipeline task and
 * counts step runs until no task is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Backend.Tests.p009;
using welvanix.core.framework;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.core.framework.services.tasks.taskPipeline;
using welvanix.core.framework.services;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;
using Xunit;

namespace Backend.Tests.pStub
{
    [Collection(nameof(StorageServer))]
    public class TaskStorageTests : IDisposable
    {
        /// <summary>A workflow whose tasks gain one child task when they pause.</summary>
        private sealed class ParentWorkflow : TaskWorkflowBase<object, object>
        {
            /// <summary>
            /// Only a Paused result yields a child, of type test.child, in the same context and
            /// site; every other state yields none, so a child that succeeds spawns nothing
            /// further.
            /// </summary>
            protected override TaskConfigurationData[] GetChildrenTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, object configurationParameter, TaskResultData taskResult, object resultValue) =>
                taskResult.TaskState == TaskStates.Paused ? new[] { new TaskConfigurationData { TaskTypeId = "test.child", ContextId = taskConfiguration.ContextId, SiteId = taskConfiguration.SiteId } } : Array.Empty<TaskConfigurationData>();
        }

        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void PausedTaskWaitsForItsChildAndRunsAgainWhenTheChildIsDone()
        {
            var server = StorageServer.Run(folder);
            server.GetFeature<ITaskWorkflowRegistry>().RegisterTaskWorkflow("test.parent", new ParentWorkflow());
            server.GetFeature<ITaskWorkflowRegistry>().RegisterTaskWorkflow("test.child", new ParentWorkflow());
            var client = StorageServer.Client(folder, references => references
                .RegisterExternalFeatureReference<ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration")
                .RegisterExternalFeatureReference<ITaskPipelineStorage>("welvanix.services.tasks.storage.taskPipeline"));
            var tasks = client.GetFeature<ITaskConfigurationStorage>();
            var context = Guid.NewGuid();
            // Builds a result in the given state. Only a top-level task (ParentTaskId 0) asks to
            // be removed, so the finished child stays stored and can still be read through
            // GetChildTaskConfigurations.
            TaskResultData result(TaskConfigurationData task, int state) => new TaskResultData { TaskId = task.Id, TaskTypeId = task.TaskTypeId, TaskState = state, RemoveThisTasks = task.ParentTaskId == 0 };

            tasks.SaveNewTasks(new[] { new TaskConfigurationData { TaskTypeId = "test.parent", ContextId = context, SiteId = 7 } });
            // Asking with 8 instead of the task's site 7 returns nothing; asking with 7 hands out
            // the parent and marks it executing.
            Assert.Empty(tasks.GetNextTasksAndMarkAsExecuting(0, 8, 5));
            var parent = Assert.Single(tasks.GetNextTasksAndMarkAsExecuting(0, 7, 5));
            tasks.FinishTask(parent, result(parent, TaskStates.Paused));
            // Finishing the parent as Paused creates its child, which becomes the next due task
            // and points back to the parent.
            var child = Assert.Single(tasks.GetNextTasksAndMarkAsExecuting(0, 7, 5));
            Assert.Equal(parent.Id, child.ParentTaskId);
            // MarkTasksAsAlive returns nothing for the paused parent, and the parent stays listed
            // under the Paused state while its child runs.
            Assert.Empty(tasks.MarkTasksAsAlive(new[] { parent.Id }));
            Assert.Equal(new[] { parent.Id }, tasks.GetTasks(taskStates: new[] { TaskStates.Paused }).Select(task => task.Id));

            tasks.FinishTask(child, result(child, TaskStates.Succeeded));
            // Once the child succeeds, the parent is due again and carries its own Paused result
            // as PreviousResult.
            var resumed = Assert.Single(tasks.GetNextTasksAndMarkAsExecuting(0, 7, 5));
            Assert.Equal((parent.Id, TaskStates.Paused), (resumed.Id, resumed.PreviousResult.TaskState));
            Assert.Equal(TaskStates.Succeeded, Assert.Single(tasks.GetChildTaskConfigurations(parent.Id)).PreviousResult.TaskState);
            tasks.FinishTask(resumed, result(resumed, TaskStates.Succeeded));
            Assert.Empty(tasks.GetTasks(contextIds: new[] { context }));

            var pipelines = client.GetFeature<ITaskPipelineStorage>();
            var definition = new TaskPipelineDefinitionData { Tasks = new[] { new TaskPipelineTaskItemConfigurationData { TaskId = "a", Ratio = 1 }, new TaskPipelineTaskItemConfigurationData { TaskId = "b", Ratio = 1 } } };
            // The pipeline id reuses the task context. Both pipeline tasks have ratio 1, so after
            // task a finishes the status reports 1 finished and 1 waiting.
            pipelines.CreateTaskPipeline(definition, null, new TaskPipelineStateData { TaskPipelineId = context }, null);
            Assert.True(pipelines.AddStartedTaskId(context, "a"));
            pipelines.AddFinishedTaskPipelineTask(context, "a", null);
            var status = pipelines.GetTaskPipelineExecutionStatus(context);
            Assert.Equal((1, 1, 1), (status.FinishedRatio, status.WaitingRatio, status.ExecutionState));
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
        }

        [Fact]
        public void PipelineWhoseTasksComeBackExecutingOnTheirFirstPassRunsToItsEnd()
        {
            var server = StorageServer.Run(folder);
            server.GetFeature<ITaskWorkflowRegistry>().RegisterTaskWorkflow("test.step", new ParentWorkflow());
            // This client is built by hand instead of through StorageServer.Client so that the
            // pipeline executor and an executor registry run inside it.
            var communication = FrameworkServiceClusters.CommunicationServices;
            communication.GetService<IRpcExternalReferenceRegistration>(true)
                .RegisterExternalFeatureReference<ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration")
                .RegisterExternalFeatureReference<ITaskPipelineStorage>("welvanix.services.tasks.storage.taskPipeline");
            var executor = new TaskPipelineTaskExecutorService();
            var client = FolderApplicationPath.Run(folder, StorageServer.Configuration, communication, new IFeature[] { executor, new TaskExecutorRegistryService() });
            var tasks = client.GetFeature<ITaskConfigurationStorage>();
            var pipelineId = Guid.NewGuid();
            var definition = new TaskPipelineDefinitionData { Tasks = new[] { new TaskPipelineTaskItemConfigurationData { TaskId = "a", Ratio = 1, FinishedTaskIds = new string[0], Configuration = new TaskConfigurationData { TaskTypeId = "test.step" } } } };
            // The pipeline is saved as one task of type welvanix.taskPipeline. Its parameter
            // carries the pipeline id, a single-step definition and empty initial variables; the
            // step task appears only once this task runs.
            tasks.SaveNewTasks(new[] { new TaskConfigurationData { TaskTypeId = "welvanix.taskPipeline", ContextId = pipelineId, Parameter = new TaskPipelineTaskParameter { TaskPipelineId = pipelineId, Definition = definition, InitialVariables = new Dictionary<string, object>() } } });

            // The task engine's part: the pipeline executor (Executing on its first pass) and a step that succeeds.
            var stepRuns = 0;
            // Each pass takes up to 5 due tasks for site 0 and finishes them; the loop stops only
            // when no task is due.
            for (TaskConfigurationData[] due; (due = tasks.GetNextTasksAndMarkAsExecuting(0, 0, 5)).Length > 0;)
                foreach (var task in due)
                {
                    // The pipeline task's result starts as Unknown and is set by ExecuteTask
                    // before FinishTask stores it.
                    var result = new TaskResultData { TaskId = task.Id, TaskTypeId = task.TaskTypeId, TaskState = task.TaskTypeId == "test.step" ? TaskStates.Succeeded : TaskStates.Unknown };
                    if (task.TaskTypeId == "test.step")
                        stepRuns++;
                    else
                        executor.ExecuteTask(task, result, new ManualResetEvent(false), new ManualResetEvent(false), new ManualResetEvent(false));
                    tasks.FinishTask(task, result);
                }
            var status = client.GetFeature<ITaskPipelineStorage>().GetTaskPipelineExecutionStatus(pipelineId);
            // One step run, a Succeeded pipeline and a finished ratio of 1 show that the pipeline
            // task came back for a second pass and completed.
            Assert.Equal((1, ExecutionStates.Succeeded, 1), (stepRuns, status.ExecutionState, status.FinishedRatio));
            Assert.Empty(tasks.GetTasks(contextIds: new[] { pipelineId }));
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
        }
    }
}
