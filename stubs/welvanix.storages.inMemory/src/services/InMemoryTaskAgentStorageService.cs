// Stand-in for SQL Server: the task agent storage in memory, in place of 019's MsSqlTaskAgentStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.tasks;

namespace welvanix.storages.inMemory.services
{
    /// <summary>
    /// Task agent configurations and the time until which each agent counts as active, keyed by lower-case host name.
    /// Changes broadcast "welvanix.tasks.taskAgentConfigurationChanged".
    /// </summary>
    public sealed class InMemoryTaskAgentStorageService : InMemoryStorageService, ITaskAgentStorage
    {
        private readonly Dictionary<string, TaskAgentConfigurationData> taskAgents = new Dictionary<string, TaskAgentConfigurationData>();
        private readonly Dictionary<string, DateTime> nextActiveTimes = new Dictionary<string, DateTime>();

        [InjectedService(RunLevel.Load)] private IApplicationConfiguration applicationConfiguration;

        protected override string[] ServiceNames { get; } = { "welvanix.services.tasks.storage.taskAgent" };

        public void IsActive(string hostName, DateTime nextIsActive)
        {
            lock (access)
                nextActiveTimes[hostName.ToLower()] = nextIsActive;
        }

        public TaskAgentAddressData GetTaskAgentAddress(string hostName) => GetAgentConfiguration(hostName)?.Address ?? new TaskAgentAddressData { SiteId = 0 };

        public TaskAgentConfigurationData GetAgentConfiguration(string hostName)
        {
            lock (access)
                if (taskAgents.TryGetValue(hostName.ToLower(), out var taskAgent))
                    return taskAgent;

            // An unknown agent gets the default configuration when one is set.
            var defaultTaskEngineCount = applicationConfiguration.GetValue("storages.taskAgentConfiguration.defaultTaskEngineCount", -1);
            if (defaultTaskEngineCount < 0)
                return null;
            var taskAgentConfiguration = new TaskAgentConfigurationData { HostName = hostName, Address = new TaskAgentAddressData { OrganizationId = 0, SiteId = applicationConfiguration.GetValue("storages.taskAgentConfiguration.defaultTaskAgentSiteId", 0) }, TaskEngineCount = defaultTaskEngineCount };
            SetAgentConfiguration(taskAgentConfiguration);
            return taskAgentConfiguration;
        }

        public TaskAgentConfigurationData[] GetAgentConfigurations()
        {
            lock (access)
                return taskAgents.Values.ToArray();
        }

        public Dictionary<int, int> GetActiveOrganizations() => countActive(address => address.OrganizationId);

        public Dictionary<int, int> GetActiveSites() => countActive(address => address.SiteId);

        public void SetAgentConfiguration(TaskAgentConfigurationData taskAgentConfiguration)
        {
            lock (access)
                taskAgents[taskAgentConfiguration.HostName.ToLower()] = taskAgentConfiguration;
            notification.BroadcastNotify("welvanix.tasks.taskAgentConfigurationChanged", taskAgentConfiguration.HostName);
        }

        public void DeleteAgentConfiguration(string hostName)
        {
            lock (access)
                taskAgents.Remove(hostName.ToLower());
            notification.BroadcastNotify("welvanix.tasks.taskAgentConfigurationChanged", hostName);
        }

        protected override void Activate()
        {
            base.Activate();
            notification.BroadcastNotify("welvanix.tasks.taskAgentConfigurationChanged", "*");
        }

        private Dictionary<int, int> countActive(Func<TaskAgentAddressData, int> key)
        {
            var now = currentTime.GetCurrentUtcTime();
            lock (access)
                return taskAgents.Where(entry => nextActiveTimes.TryGetValue(entry.Key, out var nextActive) && nextActive >= now)
                    .GroupBy(entry => key(entry.Value.Address)).ToDictionary(group => group.Key, group => group.Count());
        }
    }
}
