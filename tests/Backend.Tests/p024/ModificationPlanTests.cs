using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.modification;
using Xunit;

namespace Backend.Tests.p024
{
    public class ModificationPlanTests
    {
        private static readonly ModifyActionData first = new ModifyActionData { ModifyActionId = Guid.NewGuid(), TechnologyId = 2, SystemEntryPointId = 1, ChangedObjectUri = "fs://srv/a" };
        private static readonly ModifyActionData second = new ModifyActionData { ModifyActionId = Guid.NewGuid(), TechnologyId = 2, SystemEntryPointId = 1, ChangedObjectUri = "fs://srv/b" };
        private static readonly ModifyActionData dependent = new ModifyActionData { ModifyActionId = Guid.NewGuid(), TechnologyId = 2, SystemEntryPointId = 2, ChangedObjectUri = "fs://srv/c", RequiredModifyActions = new Dictionary<Guid, Guid> { [first.ModifyActionId] = Guid.NewGuid() } };

        private readonly List<ModifyActionSequenceData> sequences = new List<ModifyActionSequenceData>();
        private ModificationExecutionPlanData plan;
        private int clearedPlans;
        private bool storageFails;

        private object host(MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                case "GetValue": return (string)args[0] == "modification.preparation.minActionsPerSequence" ? 1 : args[1];
                case "GetModifyActionCount": return 3;
                case "GetModifyActionsPage": return storageFails ? throw new InvalidOperationException("storage down") : new[] { dependent, second, first };
                case "AddModifyActionSequence": sequences.Add((ModifyActionSequenceData)args[1]); return null;
                case "SetExecutionPlan": plan = (ModificationExecutionPlanData)args[1]; return null;
                case "ClearExecutionPlan": clearedPlans++; return null;
                case "get_ModificationConnector": return FakeService.Create(modification, typeof(ITechnologyModificationConnector));
                case "GetTechnologyConnector": return FakeService.Create(host, typeof(ITechnologyConnector));
                default: return null;
            }
        }

        private static object modification(MethodInfo method, object[] args)
        {
            var x = (ModifyActionData)args[0];
            var y = (ModifyActionData)args[1];
            return method.Name == "CompareModifyActions" ? string.CompareOrdinal(x.ChangedObjectUri, y.ChangedObjectUri)
                : method.Name == "AreModifyActionsIndependent" ? !(y.RequiredModifyActions?.ContainsKey(x.ModifyActionId) ?? false) : (object)null;
        }

        private IModificationManager start()
        {
            var serviceManager = new ServiceManager(new welvanix.technologies.core.services.modification.ModificationManagerService(),
                FakeService.Create(host, typeof(IApplicationConfiguration), typeof(IRpcFeatureRegistration), typeof(IModificationStorage), typeof(ISystemStorage),
                    typeof(ITaskConfigurationStorage), typeof(ICurrentTime), typeof(ITechnologyConnectorRegistry)));
            Assert.True(serviceManager.RunServices(RunLevel.Run));
            return serviceManager.GetFeature<IModificationManager>();
        }

        [Fact]
        public void ActionsAreSplitIntoSequencesAndADependentActionWaitsForItsRequirement()
        {
            Assert.True(start().PrepareModification(9));

            Assert.Equal(2, sequences.Count);
            Assert.Equal(new[] { first.ModifyActionId }, sequences[0].ModifyActionIds);
            Assert.Equal(new[] { second.ModifyActionId, dependent.ModifyActionId }, sequences[1].ModifyActionIds);
            Assert.Equal(new[] { sequences[0].Id }, sequences[1].RequiredSequenceIds);
            Assert.Equal(new[] { sequences[0].Id }, plan.FirstModifyActionSequenceIds);
            Assert.Equal(sequences.Select(s => s.Id), plan.ModifyActionSequenceIds);
        }

        [Fact]
        public void AFailingStorageLeavesNoPlan()
        {
            storageFails = true;
            Assert.False(start().PrepareModification(9));
            Assert.Null(plan);
            Assert.Equal(2, clearedPlans);
        }
    }
}
