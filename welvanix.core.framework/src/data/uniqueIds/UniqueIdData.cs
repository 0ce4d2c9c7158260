using System;

namespace welvanix.core.framework.data.uniqueIds
{

  /// <summary>
  /// Represents the data of a unique id.
  /// </summary>
  public sealed class UniqueIdData
  {
    /// <summary>
    /// Gets or sets the unique context id.
    /// </summary>
    public object ContextId { get; set; }

    /// <summary>
    /// Gets or sets the last access date and time.
    /// </summary>
    public DateTime LastAccess { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Gets or sets the next unique id for the context.
    /// </summary>
    public Int64 NextId { get; set; } = 0;
  }

} // end of namespace
