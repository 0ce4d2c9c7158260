using System;

namespace welvanix.core.framework.data.uniqueIds
{

  /// <summary>
  /// Represents the data of an id block.
  /// </summary>
  public sealed class IdBlockData
  {
    /// <summary>
    /// The first id of the id block.
    /// </summary>
    public Int64 FirstId { get; set; }

    /// <summary>
    /// The last id of the id block.
    /// </summary>
    public Int64 LastId { get; set; }
  }

} // end of namespace
