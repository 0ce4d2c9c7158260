/*
 * Stores task agent configurations, meaning host name, organization, site and task engine count,
 * through named database commands. It reads them back through getTaskAgents. Host names are
 * lowercased before every command, so lookups do not depend on casing. Each write or delete
 * broadcasts a configuration-changed notification for the affected host, and activation broadcasts
 * one for "*". An unknown host can be registered automatically from configured defaults. Active
 * agents can be counted per organization or per site.
 */
namespace welvanix.core.storages.mssql.services
{
  using System.Collections.Generic;
  using System.Data;
  using System.Linq;
  using welvanix.core.framework.attributes;
  using welvanix.core.framework.constants.services;
  using welvanix.core.framework.data.tasks;
  using welvanix.core.framework.interfaces.communication;
  using welvanix.core.framework.interfaces.configuration;
  using welvanix.core.framework.interfaces.database;
  using welvanix.core.framework.interfaces.services;
  using welvanix.core.framework.interfaces.tasks;

  /// <summary>
  /// General implementation to store and retrieve task agent configurations.
  /// </summary>
  public sealed class MsSqlTaskAgentStorageService : MsSqlCoreBaseStorageService, ITaskAgentStorage
  {
    /// <inheritdoc/>
    protected override string[] ServiceNames { get; } = new string[] { "welvanix.services.tasks.storage.taskAgent" };

    /// <summary>
    /// Injection <see cref="IApplicationConfiguration"/>.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IApplicationConfiguration applicationConfiguration;

    /// <summary>
    /// Injection <see cref="INotification"/>.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private INotification notification;

    /// <inheritdoc/>
    protected override void Activate()
    {
      base.Activate();
      // Sent after base activation with "*" in place of a single host name, unlike the per-host
      // broadcasts in SetAgentConfiguration and DeleteAgentConfiguration.
      this.notification.BroadcastNotify("welvanix.tasks.taskAgentConfigurationChanged", "*");
    }

    /// <inheritdoc/>
    public void IsActive(string hostName, System.DateTime nextIsActive)
    {
      // hostName must not be null, because ToLower is called on it directly.
      this.dataBaseCommandExecution.ExecuteCommand("core.updateNextActiveTime", new Dictionary<string, object>() { { "@HostName", hostName.ToLower() }, { "@NextActiveTime", nextIsActive } });
    }

    /// <inheritdoc/>
    public TaskAgentAddressData GetTaskAgentAddress(string hostName)
    {
      // Null when no configuration is stored and no default engine count is configured;
      // GetAgentConfiguration may also auto-create the agent as a side effect.
      var taskAgentAddress = this.GetAgentConfiguration(hostName)?.Address;
      if (taskAgentAddress == null)
      {
        // Fallback address used for unregistered hosts, with SiteId forced to 0.
        taskAgentAddress = new TaskAgentAddressData();
        taskAgentAddress.SiteId = 0;
      }
      return taskAgentAddress;
    }

    /// <inheritdoc/>
    public TaskAgentConfigurationData GetAgentConfiguration(string hostName)
    {
      // Only the first matching row is used if the query returns several.
      var taskAgentConfiguration = this.getTaskAgents("core.getTaskAgentByHostName", new Dictionary<string, object>() { { "@HostName", hostName.ToLower() } }).FirstOrDefault();
      if (taskAgentConfiguration == null)
      {
        // -1 means "not configured"; any value of 0 or more, including 0, enables
        // auto-registration.
        var defaultTaskEngineCount = this.applicationConfiguration.GetValue("storages.taskAgentConfiguration.defaultTaskEngineCount", -1);
        if (defaultTaskEngineCount >= 0)
        {
          // For example, with defaultTaskEngineCount 2 and defaultTaskAgentSiteId 5, an unknown
          // host becomes organization 0, site 5, 2 engines. The returned object keeps the caller's
          // casing of hostName.
          taskAgentConfiguration = new TaskAgentConfigurationData { HostName = hostName, Address = new TaskAgentAddressData { OrganizationId = 0, SiteId = this.applicationConfiguration.GetValue("storages.taskAgentConfiguration.defaultTaskAgentSiteId", 0) }, TaskEngineCount = defaultTaskEngineCount };
          // Persisting here means the next lookup finds the row in the database; it also
          // broadcasts a change for this host.
          this.SetAgentConfiguration(taskAgentConfiguration);
        }
      }
      return taskAgentConfiguration;
    }

    /// <inheritdoc/>
    public TaskAgentConfigurationData[] GetAgentConfigurations()
    {
      return this.getTaskAgents("core.getTaskAgents", new Dictionary<string, object>());
    }

    /// <inheritdoc/>
    public Dictionary<int, int> GetActiveOrganizations()
    {
      // Which agents count as active is decided by the query, using the current UTC time as @Now.
      // Example: three active agents in organization 1 and one in organization 2 give {1: 3, 2:
      // 1}.
      var taskAgents = this.getTaskAgents("core.getActiveTaskAgents", new Dictionary<string, object>() { { "@Now", this.currentTime.GetCurrentUtcTime() } });
      var result = new Dictionary<int, int>();
      foreach (var taskAgent in taskAgents)
      {
        // Counts agents per key, starting at 1 the first time an id is seen.
        if (result.TryGetValue(taskAgent.Address.OrganizationId, out int count))
        {
          result[taskAgent.Address.OrganizationId] = count + 1;
        }
        else
        {
          result[taskAgent.Address.OrganizationId] = 1;
        }
      }
      return result;
    }

    /// <inheritdoc/>
    public Dictionary<int, int> GetActiveSites()
    {
      // Same counting as GetActiveOrganizations, but keyed by SiteId.
      var taskAgents = this.getTaskAgents("core.getActiveTaskAgents", new Dictionary<string, object>() { { "@Now", this.currentTime.GetCurrentUtcTime() } });
      var result = new Dictionary<int, int>();
      foreach (var taskAgent in taskAgents)
      {
        if (result.TryGetValue(taskAgent.Address.SiteId, out int count))
        {
          result[taskAgent.Address.SiteId] = count + 1;
        }
        else
        {
          result[taskAgent.Address.SiteId] = 1;
        }
      }
      return result;
    }

    /// <inheritdoc/>
    public void SetAgentConfiguration(TaskAgentConfigurationData taskAgentConfiguration)
    {
      // Add-or-update is keyed by the lowercased host name, so a second call for the same host in
      // any casing updates the same row.
      this.dataBaseCommandExecution.ExecuteCommand("core.addOrUpdateTaskAgent", new Dictionary<string, object>() { { "@HostName", taskAgentConfiguration.HostName.ToLower() }, { "@OrganizationId", taskAgentConfiguration.Address.OrganizationId }, { "@SiteId", taskAgentConfiguration.Address.SiteId }, { "@TaskEngineCount", taskAgentConfiguration.TaskEngineCount } });
      // The notification carries the host name as given, not lowercased.
      this.notification.BroadcastNotify("welvanix.tasks.taskAgentConfigurationChanged", taskAgentConfiguration.HostName);
    }

    /// <inheritdoc/>
    public void DeleteAgentConfiguration(string hostName)
    {
      // The delete matches the lowercased name; the broadcast uses the original casing.
      this.dataBaseCommandExecution.ExecuteCommand("core.deleteTaskAgent", new Dictionary<string, object>() { { "@HostName", hostName.ToLower() } });
      this.notification.BroadcastNotify("welvanix.tasks.taskAgentConfigurationChanged", hostName);
    }

    /// <summary>
    /// Maps the first result table into configurations, converting each column through CastValue.
    /// It returns an empty array when no rows match.
    /// </summary>
    private TaskAgentConfigurationData[] getTaskAgents(string queryCommandId, Dictionary<string, object> parameters)
    {
      using (var dataSet = this.dataBaseCommandExecution.QueryCommand(queryCommandId, parameters))
      {
        var taskAgentConfigurations = new List<TaskAgentConfigurationData>();
        foreach (var dataRow in dataSet.Tables[0].Rows.Cast<DataRow>())
        {
          taskAgentConfigurations.Add(new TaskAgentConfigurationData { HostName = this.CastValue<string>(dataRow["_host_name"]), Address = new TaskAgentAddressData { OrganizationId = this.CastValue<int>(dataRow["_organization_id"]), SiteId = this.CastValue<int>(dataRow["_site_id"]) }, TaskEngineCount = this.CastValue<int>(dataRow["_task_engine_count"]) });
        }
        return taskAgentConfigurations.ToArray();
      }
    }
  }
}
