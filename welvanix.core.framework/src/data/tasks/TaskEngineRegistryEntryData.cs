using System;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// The data representing a single entry in the task agent registry.
  /// </summary>
  public sealed class TaskEngineRegistryEntryData
  {
    /// <summary>
    /// The host name of the computer on which the task agent is running.
    /// </summary>
    public String HostName { get; set; }

    /// <summary>
    /// The program id of the task.
    /// </summary>
    public String ProgramId { get; set; }

    /// <summary>
    /// Service manager id on which the task agent is running.
    /// </summary>
    public Int32 ServiceManagerId { get; set; }

    /// <summary>
    /// AppDomain id in which the task agent is running.
    /// </summary>
    public Int32 AppDomainId { get; set; }

    /// <summary>
    /// The process id of the task.
    /// </summary>
    public Int32 ProcessId { get; set; }
  }

} // end of namespace
