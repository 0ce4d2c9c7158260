/*
 * Stores a node's relations keyed by target id, one NodeRelation per target. Node and
 * GraphRelationCalculator fill it with direct edges, merge the relations of reached nodes into it,
 * add loop relations, and strip indirect entries again before a recalculation.
 */
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.framework.services.graphRelationCalculation
{
   internal sealed class NodeRelationCollection
   {
      public NodeRelationCollection()
      {
         NodeRelations = new Dictionary<long, NodeRelation>();
      }

      public Dictionary<long, NodeRelation> NodeRelations { get; }

      /// <summary>
      /// Indirect entries are removed, and direct ones go back to count 0 and level 1, including a
      /// self edge that was added with level -1. Removal waits until after the loop because a
      /// Dictionary cannot change while it is being enumerated.
      /// </summary>
      public void ClearResults()
      {
         var removeNodeIds = new List<long>();
         foreach ( var kvp in NodeRelations )
         {
            if ( kvp.Value.Relation.IsDirect )
            {
               kvp.Value.Relation.IndirectCount = 0;
               kvp.Value.Relation.Level = 1;
            }
            else
               removeNodeIds.Add( kvp.Key );
         }

         foreach ( var nodeId in removeNodeIds )
            NodeRelations.Remove( nodeId );
      }

      /// <summary>
      /// A relation to an already known target is combined into the existing entry rather than
      /// replacing it.
      /// </summary>
      public void AddNodeRelation( NodeRelation nodeRelation )
      {
         if ( NodeRelations.TryGetValue( nodeRelation.Relation.ToId, out var nr ) )
            nr.Add( false, nodeRelation );
         else
            NodeRelations.Add( nodeRelation.Relation.ToId, nodeRelation );
      }

      /// <summary>
      /// Creates entries for new targets; if the target Node is in a loop, the entry starts as a
      /// loop relation with count 1 and level -1. The source's own id gets an entry, but nothing is
      /// added to it. Targets without a Node count as not in a loop.
      /// </summary>
      public void MergeRelations( long nodeId, NodeRelationCollection addedNodeRelationCollection, Dictionary<long, Node> allNodes )
      {
         foreach ( var addedNr in addedNodeRelationCollection.NodeRelations.Values )
         {
            allNodes.TryGetValue( addedNr.Relation.ToId, out var addedNode );
            if ( !NodeRelations.TryGetValue( addedNr.Relation.ToId, out var nodeRelation ) )
            {
               nodeRelation = new NodeRelation();
               nodeRelation.Relation.ToId = addedNr.Relation.ToId;
               if ( addedNode != null && addedNode.IsInLoop )
               {
                  nodeRelation.Relation.IndirectCount = 1;
                  nodeRelation.Relation.Level = -1;
               }

               NodeRelations.Add( addedNr.Relation.ToId, nodeRelation );
            }

            if ( nodeId != addedNr.Relation.ToId )
               nodeRelation.Add( addedNode != null && addedNode.IsInLoop, addedNr );
         }
      }

      /// <summary>
      /// Each loop member gets a loop relation, including this node itself, since it belongs to its
      /// own set. Each target of a member that lies outside the set gets count and level
      /// int.MaxValue. Every id in the set must have a Node in nodeRelationCalculationData.Nodes.
      /// </summary>
      public void AddLoopNodes( HashSet<long> loopNodeIds, NodeRelationCalculationData nodeRelationCalculationData )
      {
         foreach ( var loopNodeId in loopNodeIds )
         {
            if ( !NodeRelations.TryGetValue( loopNodeId, out var nodeRelation ) )
            {
               nodeRelation = new NodeRelation();
               nodeRelation.Relation.ToId = loopNodeId;
               nodeRelation.Relation.IsDirect = false;
               NodeRelations.Add( loopNodeId, nodeRelation );
            }

            nodeRelation.Relation.IndirectCount = 1;
            nodeRelation.Relation.Level = -1;
            var dnrl = nodeRelationCalculationData.Nodes[loopNodeId].NodeRelationCollection.NodeRelations.Values.Where( er => !loopNodeIds.Contains( er.Relation.ToId ) );
            foreach ( var dnr in dnrl )
            {
               if ( !NodeRelations.TryGetValue( dnr.Relation.ToId, out nodeRelation ) )
               {
                  nodeRelation = new NodeRelation();
                  nodeRelation.Relation.ToId = dnr.Relation.ToId;
                  nodeRelation.Relation.IsDirect = false;
                  NodeRelations.Add( dnr.Relation.ToId, nodeRelation );
               }

               nodeRelation.Relation.IndirectCount = int.MaxValue;
               nodeRelation.Relation.Level = int.MaxValue;
            }
         }
      }

      /// <summary>
      /// Copies only the direct relations of toNodeRelationCollection, one level beyond toLevel. A
      /// relation counts as in a cycle when its level is negative or its target is in
      /// cyclePathMembers, and a relation to entryId always gets level -1. Once the cycle is
      /// closed, only the entry target is still updated or added. Example: toLevel 2 with an
      /// existing level 1 gives level 3 and adds one to the count.
      /// </summary>
      public void MergeDirectRelations( long entryId, bool isCycleClosed, NodeRelationCollection toNodeRelationCollection, int toLevel,
         HashSet<long> cyclePathMembers )
      {
         foreach ( var directEdge in toNodeRelationCollection.NodeRelations.Values.Where( edge => edge.Relation.IsDirect ) )
         {
            var isInCycle = directEdge.Relation.Level < 0 || cyclePathMembers.Contains( directEdge.Relation.ToId );
            if ( NodeRelations.TryGetValue( directEdge.Relation.ToId, out var nodeRelation ) )
            {
               if ( directEdge.Relation.ToId == entryId )
                  nodeRelation.Relation.Level = -1;
               else if ( !isCycleClosed )
               {
                  nodeRelation.Relation.Level = isInCycle ? -1 : System.Math.Max( nodeRelation.Relation.Level, toLevel + 1 );
                  nodeRelation.Relation.IndirectCount += 1;
               }
            }
            else if ( !isCycleClosed || directEdge.Relation.ToId == entryId )
            {
               nodeRelation = new NodeRelation();
               nodeRelation.Relation.ToId = directEdge.Relation.ToId;
               nodeRelation.Relation.IndirectCount = 1;
               nodeRelation.Relation.Level = isInCycle ? -1 : directEdge.Relation.ToId == entryId ? -1 : toLevel + 1;
               NodeRelations.Add( directEdge.Relation.ToId, nodeRelation );
            }
         }
      }

      /// <summary>
      /// Like ClearResults, except that direct relations keep a level of 0 or below and only
      /// positive levels go back to 1. Keys are copied so entries can be removed inside the loop.
      /// </summary>
      public void Reset()
      {
         foreach ( var nodeId in NodeRelations.Keys.ToArray() )
         {
            var nodeRelation = NodeRelations[nodeId];
            if ( !nodeRelation.Relation.IsDirect )
               NodeRelations.Remove( nodeId );
            else
            {
               nodeRelation.Relation.IndirectCount = 0;
               nodeRelation.Relation.Level = nodeRelation.Relation.Level > 0 ? 1 : nodeRelation.Relation.Level;
            }
         }
      }

      public override string ToString()
      {
         return $"{NodeRelations.Count} nodeRelation(s)";
      }

      /// <summary>
      /// Builds a new NodeRelation for each entry and copies its target, direct flag, count and
      /// level.
      /// </summary>
      public NodeRelationCollection Clone()
      {
         var clone = new NodeRelationCollection();
         foreach ( var nr in NodeRelations.Values )
         {
            var cloneNr = new NodeRelation();
            cloneNr.Relation.ToId = nr.Relation.ToId;
            cloneNr.Relation.IsDirect = nr.Relation.IsDirect;
            cloneNr.Relation.IndirectCount = nr.Relation.IndirectCount;
            cloneNr.Relation.Level = nr.Relation.Level;
            clone.NodeRelations.Add( cloneNr.Relation.ToId, cloneNr );
         }

         return clone;
      }
   }
}
