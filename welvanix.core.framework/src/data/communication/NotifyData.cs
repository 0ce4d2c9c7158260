namespace welvanix.core.framework.data.communication
{

  /// <summary>
  /// Represents the data of a notification.
  /// </summary>
  internal sealed class NotifyData
  {
    /// <summary>
    /// The id of the sender.
    /// </summary>
    public string SenderId { get; set; }

    /// <summary>
    /// The notification message.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// The notification data.
    /// </summary>
    public string Data { get; set; }
  }

} // end of namespace
