using System;

namespace welvanix.core.framework.data.system
{
  /// <summary>
  /// Represents a system control notification.
  /// </summary>
  public sealed class SystemControlNotificationData
  {
    /// <summary>
    /// Gets or sets the DNS host name of the sender of the control notification.
    /// </summary>
    public string SenderDnsHostName { get; set; }

    /// <summary>
    /// Gets or sets the process id of the sender of the control notification.
    /// </summary>
    public Int32 SenderProcessId { get; set; }

    /// <summary>
    /// Gets or sets the system control code.
    /// </summary>
    public Int32 ControlCode { get; set; }

    /// <summary>
    /// Gets or sets the component type of the service this request applies to. Can be 0 for all services.
    /// </summary>
    public Int32 ComponentType { get; set; }

    /// <summary>
    /// Gets or sets the dns host name of the machine this request applies to. Can be empty for all.
    /// </summary>
    public string DnsHostName { get; set; }

    /// <summary>
    /// Gets or sets the process id of the service this request applies to. Can be 0 for all.
    /// </summary>
    public Int32 ProcessId { get; set; }
  }
} // end of namespace
