using welvanix.core.framework.attributes;

using welvanix.core.framework.data.localization;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.data.system
{

  /// <summary>
  /// Represents th data of the health of a micro service.
  /// </summary>
  [PocoClass]
  public sealed class MicroServiceHealthData
  {
    /// <summary>
    /// Gets or sets the component type of the component.
    /// </summary>
    public int ComponentType { get; set; }

    /// <summary>
    /// Gets or sets the service health state.
    /// Refer to ServiceHealthState.
    /// </summary>
    public int ServiceHealthState { get; set; } = 0;

    /// <summary>
    /// Gets or sets the dns host name of the computer on which the service is running.
    /// </summary>
    public String HostName { get; set; }

    /// <summary>
    /// Gets or sets the version of the service.
    /// </summary>
    public String Version { get; set; }

    /// <summary>
    /// Gets or sets the organization id. May be 0 for all organizations.
    /// </summary>
    public int OrganizationId { get; set; } = 0;

    /// <summary>
    /// Gets or sets the site id.  May be 0 for the whole organization.
    /// </summary>
    public int SiteId { get; set; } = 0;

    /// <summary>
    /// Gets or sets the process id.
    /// </summary>
    public int ProcessId { get; set; }

    /// <summary>
    /// Gets or sets the process runtime in seconds.
    /// </summary>
    public int ProcessRunTimeSeconds { get; set; }

    /// <summary>
    /// Gets or sets the process CPU usage.
    /// </summary>
    public int ProcessCpuUsage { get; set; } = 0;

    /// <summary>
    /// Gets or sets the process memory bytes.
    /// </summary>
    public Int64 ProcessMemoryBytes { get; set; } = 0;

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
