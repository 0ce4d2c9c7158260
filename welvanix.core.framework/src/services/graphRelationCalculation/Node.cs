/*
 * Holds one source node's relations and runs its part of a memoised depth-first walk.
 * CalculateIndirectNodeRelations pushes the node onto the shared VisitedNodeIds stack and records
 * a loop when a target is already on the stack. Otherwise it calculates the target first and
 * merges its relations, then pops itself at the end; isCalculated prevents a second full walk.
 * When paths are enabled, each finished node hands its paths, prefixed with its own id, to the
 * node below it on the stack.
 */
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.framework.services.graphRelationCalculation
{
   internal sealed class Node
   {
      private readonly bool calculateNodePaths;
      /// <summary>
      /// Set after a full calculation and reset by ClearResults.
      /// </summary>
      private bool isCalculated;

      public Node( long id, bool calculateNodePaths, NodeRelationCollection directNodeRelationCollection )
      {
         this.calculateNodePaths = calculateNodePaths;
         Id = id;
         NodeRelationCollection = directNodeRelationCollection;
         IsInLoop = false;
      }

      public long Id { get; }
      public NodeRelationCollection NodeRelationCollection { get; }
      public bool IsInLoop { get; private set; }
      public Dictionary<long, List<long[]>> NodePaths { get; } = new Dictionary<long, List<long[]>>();

      public void ClearResults()
      {
         isCalculated = false;
         IsInLoop = false;
         NodePaths.Clear();
         NodeRelationCollection.ClearResults();
      }

      public void CalculateIndirectNodeRelations( NodeRelationCalculationData nodeRelationCalculationData )
      {
         // An already calculated node is not walked again, but it still passes its paths to the
         // current caller, since several nodes can reach it.
         if ( isCalculated )
         {
            if ( calculateNodePaths )
               createNodePaths( nodeRelationCalculationData );
            return;
         }

         nodeRelationCalculationData.VisitedNodeIds.Add( Id );
         // Keys are copied because MergeRelations adds entries to this same dictionary during the
         // loop, so only relations present at the start are followed.
         foreach ( var directNodeId in NodeRelationCollection.NodeRelations.Keys.ToArray() )
         {
            // A target still on the stack closes a cycle. Example: with stack [1,2,3] and node 3
            // pointing to 1, the index is 0, so 1, 2 and 3 are loop members and each one's loop
            // set gains 1, 2 and 3. The set of a node that lies on several cycles grows as a
            // union.
            var visitedNodeIndex = nodeRelationCalculationData.VisitedNodeIds.IndexOf( directNodeId );
            if ( visitedNodeIndex >= 0 )
            {
               // Only the node that closes the cycle is flagged here; other members get the flag
               // from AddLoopRelations.
               IsInLoop = true;
               var loopNodeIds = nodeRelationCalculationData.VisitedNodeIds.Skip( visitedNodeIndex ).ToArray(); // entry recursion ... loop
               foreach ( var loopNodeId in loopNodeIds )
               {
                  nodeRelationCalculationData.LoopNodeIds.Add( loopNodeId );
                  if ( !nodeRelationCalculationData.Loops.TryGetValue( loopNodeId, out var entryRecursions ) )
                  {
                     entryRecursions = new HashSet<long>();
                     nodeRelationCalculationData.Loops.Add( loopNodeId, entryRecursions );
                  }

                  foreach ( var entryRecursionId in loopNodeIds )
                     entryRecursions.Add( entryRecursionId );
               }
            }
            else if ( !nodeRelationCalculationData.LoopNodeIds.Contains( directNodeId ) )
            {
               if ( nodeRelationCalculationData.Nodes.TryGetValue( directNodeId, out var directNode ) )
               {
                  directNode.CalculateIndirectNodeRelations( nodeRelationCalculationData );
                  NodeRelationCollection.MergeRelations( Id, directNode.NodeRelationCollection, nodeRelationCalculationData.Nodes );
               }
               else if ( calculateNodePaths )
               {
                  if ( !NodePaths.TryGetValue( directNodeId, out var nodes ) )
                  {
                     nodes = new List<long[]>();
                     NodePaths[directNodeId] = nodes;
                  }

                  nodes.Add( new[] { directNodeId } );
               }
            }
         }

         // Removes this node from the top of the stack. It appears there only once, because
         // reaching it again while it is on the stack is treated as a cycle rather than a
         // recursion.
         nodeRelationCalculationData.VisitedNodeIds.Remove( Id );
         if ( calculateNodePaths )
            createNodePaths( nodeRelationCalculationData );
         isCalculated = true;
      }

      /// <summary>
      /// The parent is the node left on top of the stack after this one was popped, and a top-level
      /// call has none. Example: node 3 with path [5] under parent 2 gives the parent path [3] to 3
      /// and [3,5] to 5.
      /// </summary>
      private void createNodePaths( NodeRelationCalculationData nodeRelationCalculationData )
      {
         if ( nodeRelationCalculationData.VisitedNodeIds.Count == 0 )
            return;
         var parentNode = nodeRelationCalculationData.Nodes[nodeRelationCalculationData.VisitedNodeIds.Last()];
         if ( !parentNode.NodePaths.TryGetValue( Id, out var nodePaths ) )
         {
            nodePaths = new List<long[]>();
            parentNode.NodePaths[Id] = nodePaths;
         }

         nodePaths.Add( new[] { Id } );
         foreach ( var kvp in NodePaths )
         {
            if ( !parentNode.NodePaths.TryGetValue( kvp.Key, out nodePaths ) )
            {
               nodePaths = new List<long[]>();
               parentNode.NodePaths[kvp.Key] = nodePaths;
            }

            foreach ( var path in kvp.Value )
            {
               var newPath = new List<long>
                  {
                     Id
                  };
               newPath.AddRange( path );
               nodePaths.Add( newPath.ToArray() );
            }
         }
      }

      /// <summary>
      /// Flags the node as in a loop and adds relations for the loop's members and their outside
      /// targets.
      /// </summary>
      public void AddLoopRelations( HashSet<long> entryRecursions, NodeRelationCalculationData nodeRelationCalculationData )
      {
         IsInLoop = true;
         NodeRelationCollection.AddLoopNodes( entryRecursions, nodeRelationCalculationData );
      }

      public override string ToString()
      {
         return $"Id = {Id}; {NodeRelationCollection}";
      }
   }
}
