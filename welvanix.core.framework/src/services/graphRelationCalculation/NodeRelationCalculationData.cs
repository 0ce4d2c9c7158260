/*
 * Shared state of one calculation pass: the node map, the current depth-first stack, each loop
 * member's set of fellow loop members, and all loop member ids.
 */
using System.Collections.Generic;

namespace welvanix.core.framework.services.graphRelationCalculation
{
   internal sealed class NodeRelationCalculationData
   {
      public NodeRelationCalculationData( Dictionary<long, Node> nodes )
      {
         Nodes = nodes;
      }

      public Dictionary<long, Node> Nodes { get; }
      public List<long> VisitedNodeIds { get; } = new List<long>();

      public Dictionary<long, HashSet<long>> Loops { get; } = new Dictionary<long, HashSet<long>>();

      public HashSet<long> LoopNodeIds { get; } = new HashSet<long>();
   }
}
