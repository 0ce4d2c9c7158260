using System;

namespace welvanix.core.framework.data.graphRelation
{

  /// <summary>
  /// Represents the data of a node relation.
  /// </summary>
  public sealed class NodeRelationData
  {
    /// <summary>
    /// The id to which the relation is pointing.
    /// </summary>
    public Int64 ToId { get; set; } = 0;

    /// <summary>
    /// Indicates if the relation is a direct relation.
    /// </summary>
    public bool IsDirect { get; set; }

    /// <summary>
    /// If the node is an indirect relation this tells how many relations are between the start and the end node.
    /// </summary>
    public Int32 IndirectCount { get; set; } = 0;

    /// <summary>
    /// The recursive level.
    /// </summary>
    public Int32 Level { get; set; } = 0;
  }

} // end of namespace
