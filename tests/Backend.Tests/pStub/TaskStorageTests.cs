using System;
using System.IO;
using System.Linq;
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
            TaskResultData result(TaskConfigurationData task, int state) => new TaskResultData { TaskId = task.Id, TaskTypeId = task.TaskTypeId, TaskState = state, RemoveThisTasks = task.ParentTaskId == 0 };

            tasks.SaveNewTasks(new[] { new TaskConfigurationData { TaskTypeId = "test.parent", ContextId = context, SiteId = 7 } });
            Assert.Empty(tasks.GetNextTasksAndMarkAsExecuting(0, 8, 5));
            var parent = Assert.Single(tasks.GetNextTasksAndMarkAsExecuting(0, 7, 5));
            tasks.FinishTask(parent, result(parent, TaskStates.Paused));
            var child = Assert.Single(tasks.GetNextTasksAndMarkAsExecuting(0, 7, 5));
            Assert.Equal(parent.Id, child.ParentTaskId);
            Assert.Empty(tasks.MarkTasksAsAlive(new[] { parent.Id }));
            Assert.Equal(new[] { parent.Id }, tasks.GetTasks(taskStates: new[] { TaskStates.Paused }).Select(task => task.Id));

            tasks.FinishTask(child, result(child, TaskStates.Succeeded));
            var resumed = Assert.Single(tasks.GetNextTasksAndMarkAsExecuting(0, 7, 5));
            Assert.Equal((parent.Id, TaskStates.Paused), (resumed.Id, resumed.PreviousResult.TaskState));
            Assert.Equal(TaskStates.Succeeded, Assert.Single(tasks.GetChildTaskConfigurations(parent.Id)).PreviousResult.TaskState);
            tasks.FinishTask(resumed, result(resumed, TaskStates.Succeeded));
            Assert.Empty(tasks.GetTasks(contextIds: new[] { context }));

            var pipelines = client.GetFeature<ITaskPipelineStorage>();
            var definition = new TaskPipelineDefinitionData { Tasks = new[] { new TaskPipelineTaskItemConfigurationData { TaskId = "a", Ratio = 1 }, new TaskPipelineTaskItemConfigurationData { TaskId = "b", Ratio = 1 } } };
            pipelines.CreateTaskPipeline(definition, null, new TaskPipelineStateData { TaskPipelineId = context }, null);
            Assert.True(pipelines.AddStartedTaskId(context, "a"));
            pipelines.AddFinishedTaskPipelineTask(context, "a", null);
            var status = pipelines.GetTaskPipelineExecutionStatus(context);
            Assert.Equal((1, 1, 1), (status.FinishedRatio, status.WaitingRatio, status.ExecutionState));
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
        }
    }
}
