/*
 * Keeps graph relation calculators in a concurrent map keyed by graph id, and forwards each call
 * to the calculator for that id. Create must run for an id before the other calls use it; after
 * Close, only Create works for that id again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using welvanix.core.framework.data.graphRelation;
using welvanix.core.framework.interfaces.graphRelationCalculation;

namespace welvanix.core.framework.services.graphRelationCalculation
{
   /// <summary>
   /// Keeps one calculator per graph id between Create and Close.
   /// </summary>
   public sealed class GraphRelationCalculationService : Service, IGraphRelationCalculation
   {
      private readonly ConcurrentDictionary<Guid, GraphRelationCalculator> graphs = new ConcurrentDictionary<Guid, GraphRelationCalculator>();

      public void Create( Guid graphId, bool calculateRelationPaths )
      {
         // Create replaces any calculator already stored under the id, discarding its relations.
         graphs[graphId] = new GraphRelationCalculator( calculateRelationPaths );
      }

      public void Close( Guid graphId )
      {
         // Closing an id that is not present does nothing.
         graphs.TryRemove( graphId, out _ );
      }

      /// <summary>
      /// The indexer throws KeyNotFoundException for an id never created or already closed; each
      /// forwarding member below does the same.
      /// </summary>
      public void AddDirectRelation( Guid graphId, long fromId, long toId ) => graphs[graphId].AddDirectRelation( fromId, toId );

      public int GetNodeCount( Guid graphId ) => graphs[graphId].GetNodeCount();

      public void CalculateIndirectRelations( Guid graphId, Action<long, NodeRelationData[]> processNodeRelations = null, bool preserveAllNodeResults = true ) =>
         graphs[graphId].CalculateIndirectRelations( processNodeRelations, preserveAllNodeResults );

      public void ClearIndirectRelations( Guid graphId ) => graphs[graphId].ClearIndirectRelations();

      public long[] GetNodeIds( Guid graphId ) => graphs[graphId].GetNodeIds();

      public long[] GetRelationLoops( Guid graphId ) => graphs[graphId].NodesInLoops;

      public Dictionary<long, long[][]> GetRelationPaths( Guid graphId, long fromId ) => graphs[graphId].GetRelationPaths( fromId );

      public NodeRelationData[] GetRelations( Guid graphId, long fromId ) => graphs[graphId].GetRelations( fromId );
   }
}
