/*
 * Feature contract for directed graphs identified by a Guid: create a graph, add direct relations
 * between long node ids, calculate indirect relations, query nodes, loops, paths and relations,
 * and then close the graph.
 */
using System;
using welvanix.core.framework.data.graphRelation;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.graphRelationCalculation
{
    public interface IGraphRelationCalculation : IFeature
    {
        void Create(Guid graphId, bool calculateRelationPaths);
        void Close(Guid graphId);
   
        void AddDirectRelation(Guid graphId, long fromId, long toId);

        int GetNodeCount(Guid graphId);

        /// <summary>
        /// processNodeRelations receives a node id together with its relation data.
        /// </summary>
        void CalculateIndirectRelations(Guid graphId, Action<long, NodeRelationData[]> processNodeRelations = null, bool preserveAllNodeResults = true);
        void ClearIndirectRelations(Guid graphId);

        long[] GetNodeIds(Guid graphId);
        long[] GetRelationLoops(Guid graphId);
        /// <summary>
        /// Keyed by long node id; each value is an array of paths, and each path is an array of
        /// long ids.
        /// </summary>
        System.Collections.Generic.Dictionary<long, long[][]> GetRelationPaths(Guid graphId, long fromId);
        NodeRelationData[] GetRelations(Guid graphId, long fromId);
    }
}
