namespace welvanix.core.framework.data.communication
{

  /// <summary>
  /// Represents synchronized data.
  /// </summary>
  public class SynchronizationData<T>
  {
    /// <summary>
    /// The data.
    /// </summary>
    public T Data { get; set; }

    /// <summary>
    /// The name of the source.
    /// </summary>
    public string SourceName { get; set; }

    /// <summary>
    /// The version of the data.
    /// </summary>
    public long Version { get; set; }
  }

} // end of namespace
