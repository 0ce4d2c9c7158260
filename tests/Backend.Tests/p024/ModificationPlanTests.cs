/*
 * Tests the modification manager, the sequence executor and the finish task. A single FakeService
 * backed by host stands in for every storage, configuration and registry interface, answering by
 * method name. The modification method plays the technology's modification connector. The fakes
 * write into the instance fields, and the asserts read them. xUnit makes a new instance for each
 * test, so every test starts with empty lists and a null plan. Four fixed actions are used: first
 * and second on entry point 1, dependent on entry point 2 requiring first, and otherTechnology on
 * technology 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.tasks.modification;
using Xunit;

namespace Backend.Tests.p024
{
    public class ModificationPlanTests
    {
        /// <summary>
        /// The URIs a, b and c set the order CompareModifyActions gives: first, then second, then
        /// dependent.
        /// </summary>
        private static readonly ModifyActionData first = new ModifyActionData { ModifyActionId = Guid.NewGuid(), ActionId = ModifyActionIds.ChangeObjectAclInheritance, TechnologyId = 2, SystemEntryPointId = 1, ChangedObjectUri = "fs://srv/a" };
        private static readonly ModifyActionData second = new ModifyActionData { ModifyActionId = Guid.NewGuid(), ActionId = ModifyActionIds.ChangeObjectAclInheritance, TechnologyId = 2, SystemEntryPointId = 1, ChangedObjectUri = "fs://srv/b" };
        /// <summary>
        /// Only the key of RequiredModifyActions matters to the fake, which checks for first's id.
        /// </summary>
        private static readonly ModifyActionData dependent = new ModifyActionData { ModifyActionId = Guid.NewGuid(), ActionId = ModifyActionIds.ChangeObjectAclInheritance, TechnologyId = 2, SystemEntryPointId = 2, ChangedObjectUri = "fs://srv/c", RequiredModifyActions = new Dictionary<Guid, Guid> { [first.ModifyActionId] = Guid.NewGuid() } };

        /// <summary>
        /// otherTechnology is not in the page of actions, so it can only be fetched by id through
        /// GetModifyActionsList.
        /// </summary>
        private static readonly ModifyActionData otherTechnology = new ModifyActionData { ModifyActionId = Guid.NewGuid(), ActionId = ModifyActionIds.ChangeObjectAclInheritance, TechnologyId = 3, SystemEntryPointId = 3, ChangedObjectUri = "ad://dc/d" };

        private readonly List<ModifyActionSequenceData> sequences = new List<ModifyActionSequenceData>();
        private readonly List<Guid> executed = new List<Guid>();
        private readonly List<IDisposable> connections = new List<IDisposable>();
        private readonly ExecuteModificationTaskExecutorService executor = new ExecuteModificationTaskExecutorService();
        private readonly FinishModificationTaskExecutorService finish = new FinishModificationTaskExecutorService();
        /// <summary>
        /// Holds the value passed to SetResultExecutionState.
        /// </summary>
        private int resultExecutionState;
        private ModificationExecutionPlanData plan;
        /// <summary>
        /// Counts ClearExecutionPlan calls.
        /// </summary>
        private int clearedPlans;
        /// <summary>
        /// When true, reading the page of actions throws.
        /// </summary>
        private bool storageFails;

        /// <summary>
        /// One handler serves every faked interface. Property getters arrive as get_ names, and any
        /// method not listed returns null.
        /// </summary>
        private object host(MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                // Sets the minimum to one action per sequence. Every other key gets the default
                // passed as the second argument.
                case "GetValue": return (string)args[0] == "modification.preparation.minActionsPerSequence" ? 1 : args[1];
                case "GetModifyActionCount": return 3;
                // The actions come back in reverse URI order, so any order in the sequences comes
                // from the manager sorting them.
                case "GetModifyActionsPage": return storageFails ? throw new InvalidOperationException("storage down") : new[] { dependent, second, first };
                // Actions come back in the order their ids are requested. Single throws for an
                // unknown id.
                case "GetModifyActionsList": return ((Guid[])args[1]).Select(id => new[] { dependent, second, first, otherTechnology }.Single(action => action.ModifyActionId == id)).ToArray();
                case "GetModifyActionSequences": return sequences.ToArray();
                // args[1] is the sequence id.
                case "GetModifyActionSequence": return sequences.Single(sequence => sequence.Id == (Guid)args[1]);
                case "GetExecutionPlan": return plan;
                case "GetModificationInformation": return new ModificationInformationData { ModificationId = 9 };
                case "GetSystemEntryPoint": return new welvanix.technologies.core.data.configuration.SystemEntryPointData { Id = (int)args[0] };
                case "AddModifyActionSequence": sequences.Add((ModifyActionSequenceData)args[1]); return null;
                case "SetExecutionPlan": plan = (ModificationExecutionPlanData)args[1]; return null;
                case "ClearExecutionPlan": clearedPlans++; return null;
                // Each call gives a new MemoryStream, so every opened connection is a distinct
                // object, which ActionsOfAnotherTechnology counts.
                case "OpenResourceConnection": return new System.IO.MemoryStream();
                case "GetTaskPipelineExecutionStatus": return new TaskPipelineExecutionStatusData();
                case "GetModificationExecutionStatistic": return new ModificationStatisticData();
                case "SetResultExecutionState": resultExecutionState = (int)args[1]; return null;
                // The registry gives a technology connector that is also backed by host. Its
                // ModificationConnector is backed by modification.
                case "get_ModificationConnector": return FakeService.Create(modification, typeof(ITechnologyModificationConnector));
                case "GetTechnologyConnector": return FakeService.Create(host, typeof(ITechnologyConnector));
                case "get_ResourceConnector": return FakeService.Create(host, typeof(ITechnologyResourceConnector));
                default: return null;
            }
        }

        /// <summary>
        /// ChangeAclInheritance records the action from args[3] and the connection from args[1],
        /// and reports the action finished.
        /// </summary>
        private object modification(MethodInfo method, object[] args)
        {
            if (method.Name == "get_SupportedModifyActionIds")
                return new[] { ModifyActionIds.ChangeObjectAclInheritance };
            if (method.Name == "ChangeAclInheritance")
            {
                executed.Add(((ModifyActionData)args[3]).ModifyActionId);
                connections.Add((IDisposable)args[1]);
                return new[] { new ModifyResultData { IsFinished = true } };
            }
            // The remaining calls compare two actions, x and y.
            var x = (ModifyActionData)args[0];
            var y = (ModifyActionData)args[1];
            // Actions are ordered by ordinal URI. A pair counts as independent unless y lists x as
            // required. For example, (first, dependent) is not independent, while (first, second)
            // is.
            return method.Name == "CompareModifyActions" ? string.CompareOrdinal(x.ChangedObjectUri, y.ChangedObjectUri)
                : method.Name == "AreModifyActionsIndependent" ? !(y.RequiredModifyActions?.ContainsKey(x.ModifyActionId) ?? false) : (object)null;
        }

        /// <summary>
        /// Builds the real manager, executor and finish services plus one fake covering every other
        /// interface. RunServices must report success.
        /// </summary>
        private IModificationManager start()
        {
            var serviceManager = new ServiceManager(new welvanix.technologies.core.services.modification.ModificationManagerService(), executor, finish,
                FakeService.Create(host, typeof(IApplicationConfiguration), typeof(IRpcFeatureRegistration), typeof(IModificationStorage), typeof(ISystemStorage),
                    typeof(ITaskConfigurationStorage), typeof(ICurrentTime), typeof(ITechnologyConnectorRegistry), typeof(ITaskExecutorRegistry), typeof(IThreadCredentialImpersonation),
                    typeof(IDocumentationWriteStorage), typeof(IDocumentationReadStorage), typeof(ITaskPipelineStorage), typeof(IEnvironment), typeof(ICredentialStorage),
                    typeof(IScriptStorage), typeof(IScriptExecution), typeof(welvanix.technologies.core.interfaces.analysis.IAnalysisResultWriteStorage)));
            Assert.True(serviceManager.RunServices(RunLevel.Run));
            return serviceManager.GetFeature<IModificationManager>();
        }

        [Fact]
        public void ActionsAreSplitIntoSequencesThatRunAndADependentActionWaitsForItsRequirement()
        {
            var manager = start();
            // Preparation reads the three actions from the fake page and writes sequences and a
            // plan through host.
            Assert.True(manager.PrepareModification(9));

            // With one action as the minimum, first ends up alone and second shares a sequence
            // with dependent. Sequence 1 requires sequence 0, and only sequence 0 starts the plan.
            Assert.Equal(2, sequences.Count);
            Assert.Equal(new[] { first.ModifyActionId }, sequences[0].ModifyActionIds);
            Assert.Equal(new[] { second.ModifyActionId, dependent.ModifyActionId }, sequences[1].ModifyActionIds);
            Assert.Equal(new[] { sequences[0].Id }, sequences[1].RequiredSequenceIds);
            Assert.Equal(new[] { sequences[0].Id }, plan.FirstModifyActionSequenceIds);
            Assert.Equal(sequences.Select(s => s.Id), plan.ModifyActionSequenceIds);

            // The dependent action's sequence task runs its actions on the connector, with the variables the manager wrote for it;
            // the pipeline puts the start task's comment id in place of its expression.
            var tasks = manager.CalculateModificationPipelineTasks(9, 0, Guid.NewGuid(), false);
            // The sequence of the required action fills the dependent action's variable from its result.
            Assert.Equal($"get(taskResult.PreviousResult.ModifyActionResults, '{first.ModifyActionId}').ResultVariables",
                Assert.Single(tasks.Single(task => task.TaskId == $"Modify ({sequences[0].Id})").VariableCalculationExpressions).Value);
            // The configuration of the task for dependent's sequence is run directly on the
            // executor below.
            var modify = tasks.Single(task => task.TaskId == $"Modify ({sequences[1].Id})").Configuration;
            var parameter = JObject.FromObject(modify.Parameter);
            // The parameter is turned into a JSON object so UserCommentId can be set to 1.
            parameter["UserCommentId"] = 1;
            var result = new TaskResultData();
            // The three event arguments are passed as null.
            executor.ExecuteTask(new TaskConfigurationData { TaskTypeId = modify.TaskTypeId, Parameter = parameter }, result, null, null, null);
            Assert.Equal(TaskStates.Succeeded, result.TaskState);
            // Both actions of the sequence ran, in sequence order.
            Assert.Equal(new[] { second.ModifyActionId, dependent.ModifyActionId }, executed);
        }

        [Fact]
        public void ActionsOfAnotherTechnologyRunOnAConnectionOfTheirOwn()
        {
            start();
            // The sequence is added by hand, mixing a technology 2 action with a technology 3 one.
            sequences.Add(new ModifyActionSequenceData { Id = Guid.NewGuid(), ModifyActionIds = new[] { first.ModifyActionId, otherTechnology.ModifyActionId } });
            var result = new TaskResultData();
            executor.ExecuteTask(new TaskConfigurationData { TaskTypeId = executor.TaskTypeId, Parameter = new ModifyTaskParameter { ModificationId = 9, ModifyActionSequenceId = sequences[0].Id, UserCommentId = 1 } }, result, null, null, null);

            // Both entry points have credential 0; the second technology's connector opens its own connection.
            Assert.Equal(new[] { first.ModifyActionId, otherTechnology.ModifyActionId }, executed);
            // Two distinct connection objects reached ChangeAclInheritance.
            Assert.Equal(2, connections.Distinct().Count());
        }

        [Fact]
        public void AModificationWithNoActionsFinishesAsSucceeded()
        {
            start();
            var result = new TaskResultData();
            // No analysis ids are given, and the fake plan is null.
            finish.ExecuteTask(new TaskConfigurationData { TaskTypeId = finish.TaskTypeId, Parameter = new ModifyTaskParameter { ModificationId = 9, PipelineId = Guid.NewGuid(), AnalysisIds = new int[0] } }, result, null, null, null);

            Assert.Equal(TaskStates.Succeeded, result.TaskState);
            // The finish task reports Succeeded through SetResultExecutionState.
            Assert.Equal(ResultExecutionStates.Succeeded, resultExecutionState);
        }

        [Fact]
        public void AFailingStorageLeavesNoPlan()
        {
            // This is set before start, so every page read during preparation throws.
            storageFails = true;
            Assert.False(start().PrepareModification(9));
            Assert.Null(plan);
            // The failed preparation cleared the plan twice and never stored one.
            Assert.Equal(2, clearedPlans);
        }
    }
}
