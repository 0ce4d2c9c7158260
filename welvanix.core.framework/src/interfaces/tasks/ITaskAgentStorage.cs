/*
 * Stores per-host task agent data: a host reports activity with its next expected report time, and
 * its address and configuration are read, set or deleted by host name. Active organizations and
 * sites come back as int-to-int dictionaries.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.services;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.tasks
{
   /// <summary>
   /// The only interface in this set marked RemoteFeature.
   /// </summary>
   [RemoteFeature("welvanix.services.tasks.storage.taskAgent", true, false)]
   public interface ITaskAgentStorage : IFeature
   {
      void IsActive(string hostName, DateTime nextIsActive);
      TaskAgentAddressData GetTaskAgentAddress(string hostName);
      TaskAgentConfigurationData GetAgentConfiguration(string hostName);
      TaskAgentConfigurationData[] GetAgentConfigurations();
      Dictionary<int, int> GetActiveOrganizations();
      Dictionary<int, int> GetActiveSites();
      void SetAgentConfiguration(TaskAgentConfigurationData taskAgentConfiguration);
      void DeleteAgentConfiguration(string hostName);
   }
}
