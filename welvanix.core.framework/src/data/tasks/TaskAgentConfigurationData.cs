using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{

  /// <summary>
  /// Configuration related to task agent.
  /// </summary>
  [PocoClass]
  public sealed class TaskAgentConfigurationData
  {
    /// <summary>
    /// Gets or sets the HostName.
    /// </summary>
    public String HostName { get; set; }

    /// <summary>
    /// Gets or sets the address of the task engine.
    /// </summary>
    public TaskAgentAddressData Address { get; set; }

    /// <summary>
    /// Gets or sets the count of task engines to be started.
    /// </summary>
    public Int32 TaskEngineCount { get; set; }
  }
} // end of namespace
