using System;
using System.Collections.Generic;

using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.data.system
{

  /// <summary>
  /// Represents the health change of a micro service.
  /// </summary>
  public sealed class MicroServiceHealthNotificationData
  {
    /// <summary>
    /// Gets or sets the time stamp of the notification.
    /// </summary>
    public DateTime TimeStamp { get; set; }

    /// <summary>
    /// Gets or sets the component type of the micro service.
    /// </summary>
    public int ComponentType { get; set; }

    /// <summary>
    /// Gets or sets the dns host name of the computer on which the service is running.
    /// </summary>
    public string HostName { get; set; }

    /// <summary>
    /// Gets or sets the version of the service.
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// Gets or sets the process id.
    /// </summary>
    public int ProcessId { get; set; }

    /// <summary>
    /// Gets or sets the process run time.
    /// </summary>
    public TimeSpan ProcessRunTime { get; set; }

    /// <summary>
    /// Gets or sets the process memory bytes.
    /// </summary>
    public Int64 ProcessMemoryBytes { get; set; }

    /// <summary>
    /// Gets or sets the process CPU usage.
    /// </summary>
    public int ProcessCpuUsage { get; set; }

    /// <summary>
    /// Gets or sets the session manager id of the service.
    /// </summary>
    public int SessionManagerId { get; set; }

    /// <summary>
    /// Gets or sets the run level of the service.
    /// </summary>
    public int RunLevel { get; set; }

    /// <summary>
    /// Gets or sets the health severity of the service. Refer to ComponentHealthSeverity.
    /// </summary>
    public int Severity { get; set; } = 0;

    /// <summary>
    /// Gets or sets an arbitrary health message.
    /// </summary>
    public LanguageStringData Message { get; set; }

    /// <summary>
    /// Gets or sets arbitrary additional health information where the key is the detail type.
    /// </summary>
    public Dictionary<int, object> Details { get; set; }
  }

} // end of namespace
