namespace welvanix.core.framework.data.communication
{

  /// <summary>
  /// Represents a part of streamed data.
  /// </summary>
  public sealed class StreamData<T>
  {
    /// <summary>
    /// The transaction id.
    /// </summary>
    public int TransactionId { get; set; }

    /// <summary>
    /// The total number of data items.
    /// </summary>
    public int TotalDataCount { get; set; }

    /// <summary>
    /// The data items.
    /// </summary>
    public T[] Data { get; set; }
  }

} // end of namespace
