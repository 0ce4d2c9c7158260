/*
 * Computes, for a directed graph given edge by edge, which nodes each node reaches directly or
 * indirectly, with a level per relation, optional paths, and the set of nodes that lie on cycles.
 * AddDirectRelation groups consecutive edges of the same source into one NodeRelationCollection.
 * It only turns that pending group into a Node when the source changes or when
 * CalculateIndirectRelations runs, so that method has to run before results are read.
 * CalculateIndirectRelations runs each Node's depth-first calculation over one shared
 * NodeRelationCalculationData, then processLoops spreads loop relations until nothing new is
 * added. GetRelations and GetRelationPaths read the results back per source id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.graphRelation;

namespace welvanix.core.framework.services.graphRelationCalculation
{
   internal sealed class GraphRelationCalculator
   {
      /// <summary>
      /// Stored in lastNodeId to mark that no source group is pending.
      /// </summary>
      private const long InitialValue = long.MinValue;
      private readonly object access = new object();
      private readonly bool calculateNodePaths;
      /// <summary>
      /// Holds every source and target id seen, including targets with no outgoing edges, which
      /// never get a Node.
      /// </summary>
      private readonly HashSet<long> ids = new HashSet<long>();
      private readonly Dictionary<long, Node> nodes = new Dictionary<long, Node>();
      /// <summary>
      /// lastNodeId, lastNode and nodeRelationCollection describe the pending group: its source,
      /// the existing Node for that source if one was found, and the collection that receives its
      /// edges.
      /// </summary>
      private long lastNodeId = InitialValue;
      private Node lastNode;
      private NodeRelationCollection nodeRelationCollection;

      public GraphRelationCalculator( bool calculateNodePaths )
      {
         this.calculateNodePaths = calculateNodePaths;
         NodesInLoops = new long[0];
      }

      public long[] NodesInLoops { get; private set; }

      public void ClearIndirectRelations()
      {
         foreach ( var node in nodes.Values )
            node.ClearResults();
      }

      /// <summary>
      /// Edges are grouped by runs of equal fromId. For calls (1,2),(1,3),(2,3), the first two fill
      /// one new collection. The third commits Node 1 with targets 2 and 3 and opens a group for 2,
      /// which CalculateIndirectRelations commits later.
      /// </summary>
      public void AddDirectRelation( long fromId, long toId )
      {
         lock ( access )
         {
            ids.Add( fromId );
            ids.Add( toId );
            if ( fromId != lastNodeId )
            {
               // A group is only committed when no Node existed for its source; if one existed,
               // its edges already went straight into that Node's own collection.
               if ( lastNodeId != InitialValue && lastNode == null )
                  nodes.Add( lastNodeId, new Node( lastNodeId, calculateNodePaths, nodeRelationCollection ) );
               lastNodeId = fromId;
               // A source seen again after other sources reuses its existing Node's collection, so
               // non-consecutive edges of one source still end up together.
               nodeRelationCollection = nodes.TryGetValue( lastNodeId, out lastNode ) ? lastNode.NodeRelationCollection : new NodeRelationCollection();
            }

            // The nested initializer sets members of the Relation that the new NodeRelation
            // already holds. A self edge gets level -1 and any other direct edge gets level 1. A
            // second edge to the same target is combined by AddNodeRelation instead of being
            // added.
            nodeRelationCollection.AddNodeRelation( new NodeRelation
            {
               Relation =
               {
                  ToId = toId,
                  IsDirect = true,
                  Level = fromId != toId ? 1 : -1
               }
            } );
         }
      }

      /// <summary>
      /// Counts targets as well as sources, so it can exceed the number of Nodes.
      /// </summary>
      public int GetNodeCount()
      {
         return ids.Count;
      }

      public long[] GetNodeIds()
      {
         return ids.ToArray();
      }

      /// <summary>
      /// Paths are only filled when the calculator was built with calculateNodePaths and
      /// CalculateIndirectRelations has run; an id with no outgoing edge gives an empty dictionary.
      /// The path lists are copied into new arrays, but the id arrays inside them are the Node's
      /// own.
      /// </summary>
      public Dictionary<long, long[][]> GetRelationPaths( long fromId )
      {
         if ( !nodes.TryGetValue( fromId, out var nodeRelationCalculationData ) )
            return new Dictionary<long, long[][]>();

         return nodeRelationCalculationData.NodePaths
                                           .Select( kvp => new KeyValuePair<long, long[][]>( kvp.Key, kvp.Value.ToArray() ) )
                                           .ToDictionary( kvp => kvp.Key, kvp => kvp.Value );
      }

      public NodeRelationData[] GetRelations( long fromId )
      {
         if ( !nodes.TryGetValue( fromId, out var nodeRelationCalculationData ) )
            return Array.Empty<NodeRelationData>();

         return nodeRelationCalculationData.NodeRelationCollection.NodeRelations.Values.Select( nr => nr.Relation ).ToArray();
      }

      /// <summary>
      /// Without a callback, all nodes are calculated first and processLoops runs once over the
      /// whole graph. With a callback, after each node is calculated, the loops of that node and of
      /// the Nodes it relates to are processed and its relations are handed over. If
      /// preserveAllNodeResults is false, those Nodes' results are then cleared and a fresh
      /// NodeRelationCalculationData is started, so later nodes recalculate them.
      /// </summary>
      public void CalculateIndirectRelations( Action<long, NodeRelationData[]> processNodeRelations = null, bool preserveAllNodeResults = true )
      {
         if ( lastNodeId != InitialValue && nodeRelationCollection != null && !nodes.ContainsKey( lastNodeId ) )
            nodes.Add( lastNodeId, new Node( lastNodeId, calculateNodePaths, nodeRelationCollection ) );

         nodeRelationCollection = null;
         lastNodeId = InitialValue;
         var nodeRelationCalculationData = new NodeRelationCalculationData( nodes );
         foreach ( var node in nodes.Values )
         {
            node.CalculateIndirectNodeRelations( nodeRelationCalculationData );

            if ( processNodeRelations != null )
            {
               // Only relation targets that have a Node are kept; the node itself is added so that
               // its own loop relations are processed too.
               var nodeRelatedNodesDictionary = node.NodeRelationCollection.NodeRelations.Values.Select( nr =>
               {
                  if ( !nodes.TryGetValue( nr.Relation.ToId, out var relatedNode ) )
                     return null;
                  return relatedNode;
               } ).Where( n => n != null ).ToDictionary( n => n.Id, n => n );
               nodeRelatedNodesDictionary[node.Id] = node;
               processLoops( nodeRelationCalculationData, nodeRelatedNodesDictionary );
               processNodeRelations( node.Id, node.NodeRelationCollection.NodeRelations.Values.Select( nr => nr.Relation ).ToArray() );
               if ( !preserveAllNodeResults )
               {
                  foreach ( var relatedNode in nodeRelatedNodesDictionary.Values )
                     relatedNode.ClearResults();
                  nodeRelationCalculationData = new NodeRelationCalculationData( nodes );
               }
            }
         }

         if ( processNodeRelations == null )
            processLoops( nodeRelationCalculationData, nodes );

         // NodesInLoops keeps its previous value when results are not preserved.
         if ( preserveAllNodeResults )
            NodesInLoops = nodeRelationCalculationData.LoopNodeIds.ToArray();
      }

      /// <summary>
      /// First gives each loop member relations to all members of its loop and to their outside
      /// targets. It then repeats passes over the nodes until a pass adds no relation. In each
      /// pass, a relation into a loop member becomes a loop relation with count 1 and level -1, and
      /// every relation of each member of that loop is copied to the node as an indirect one.
      /// Example: with 4→1 and a loop {1,2} where 2→5, node 4 gains relations to 2 and 5 in the
      /// first pass and none in the second.
      /// </summary>
      private void processLoops( NodeRelationCalculationData nodeRelationCalculationData, Dictionary<long, Node> nodes )
      {
         foreach ( var node in nodes.Values )
            if ( nodeRelationCalculationData.LoopNodeIds.Contains( node.Id ) )
            {
               var entryRecursions = nodeRelationCalculationData.Loops[node.Id];
               node.AddLoopRelations( entryRecursions, nodeRelationCalculationData );
            }

         // Starts at 1 only so that the first pass runs.
         var addedRelationsCount = 1;
         while ( addedRelationsCount > 0 )
         {
            addedRelationsCount = 0;
            foreach ( var node in nodes.Values )
            {
               // The snapshot lets new relations be stored in the dictionary during the pass;
               // relations added now are only examined in the next pass.
               var nodeRelations = new List<NodeRelation>( node.NodeRelationCollection.NodeRelations.Values );
               foreach ( var nodeRelation in nodeRelations )
                  if ( nodeRelationCalculationData.Loops.TryGetValue( nodeRelation.Relation.ToId, out var entryFanOuts ) )
                  {
                     nodeRelation.Relation.IndirectCount = 1;
                     nodeRelation.Relation.Level = -1;
                     var entryFanOutArray = entryFanOuts.ToArray();
                     foreach ( var fanOutNodeId in entryFanOutArray )
                     {
                        var fanOutRelations = nodeRelationCalculationData.Nodes[fanOutNodeId].NodeRelationCollection.NodeRelations.Values.ToArray();
                        foreach ( var relation in fanOutRelations )
                        {
                           var nr = nodeRelations.FirstOrDefault( er => er.Relation.ToId == relation.Relation.ToId );
                           if ( nr == null )
                           {
                              nr = new NodeRelation();
                              nr.Relation.ToId = relation.Relation.ToId;
                              nr.Relation.IsDirect = false;
                              node.NodeRelationCollection.NodeRelations[nr.Relation.ToId] = nr;
                              addedRelationsCount++;
                           }

                           // Relations already at level -1 stay loop relations; any other relation
                           // reached through a loop gets int.MaxValue for both count and level.
                           if ( nr.Relation.Level > -1 )
                           {
                              nr.Relation.IndirectCount = int.MaxValue;
                              nr.Relation.Level = int.MaxValue;
                           }
                        }
                     }
                  }
            }
         }
      }
   }
}
