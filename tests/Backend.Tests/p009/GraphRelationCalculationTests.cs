/*
 * Builds small directed graphs and checks the relations computed from them: direct and indirect
 * flags, counts of paths, depth, loop members, and relations added after a calculation.
 */
using System;
using System.Linq;
using welvanix.core.framework.services.graphRelationCalculation;
using Xunit;

namespace Backend.Tests.p009
{
    public class GraphRelationCalculationTests
    {
        /// <summary>
        /// Creates the graph, adds every direct relation, then calculates indirect relations once
        /// before returning.
        /// </summary>
        private static GraphRelationCalculationService createGraph(Guid graphId, params (long from, long to)[] relations)
        {
            var graphs = new GraphRelationCalculationService();
            graphs.Create(graphId, false);
            foreach (var (from, to) in relations)
                graphs.AddDirectRelation(graphId, from, to);
            graphs.CalculateIndirectRelations(graphId);
            return graphs;
        }

        [Fact]
        public void IndirectRelationsCountPathsAndDepth()
        {
            var graphId = Guid.NewGuid();
            // Trace from 1: 2 is direct; 4 is reached through 2 and through 3, giving
            // IndirectCount 2; 5 is reached by 1→2→4→5, giving Level 3; the graph has nodes 1 to
            // 5.
            var graphs = createGraph(graphId, (1, 2), (1, 3), (2, 4), (3, 4), (4, 5));

            var relations = graphs.GetRelations(graphId, 1).ToDictionary(r => r.ToId);

            Assert.True(relations[2].IsDirect);
            Assert.Equal(0, relations[2].IndirectCount);
            Assert.False(relations[4].IsDirect);
            Assert.Equal(2, relations[4].IndirectCount);
            Assert.Equal(3, relations[5].Level);
            Assert.Equal(5, graphs.GetNodeCount(graphId));
        }

        [Fact]
        public void LoopMembersAreReportedAndMarked()
        {
            var graphId = Guid.NewGuid();
            // 2 and 3 point at each other and form a loop; the relation 2→3 carries Level -1 as
            // the mark of a loop member.
            var graphs = createGraph(graphId, (1, 2), (2, 3), (3, 2));

            Assert.Equal(new long[] { 2, 3 }, graphs.GetRelationLoops(graphId).OrderBy(id => id));
            Assert.Equal(-1, graphs.GetRelations(graphId, 2).Single(r => r.ToId == 3).Level);
        }

        [Fact]
        public void RelationsAddedAfterCalculationAreKept()
        {
            var graphId = Guid.NewGuid();
            var graphs = createGraph(graphId, (1, 2));
            // Adding a relation after the first calculation and calculating again keeps 1→2 and
            // adds 1→3.
            graphs.AddDirectRelation(graphId, 1, 3);
            graphs.CalculateIndirectRelations(graphId);

            Assert.Equal(new long[] { 2, 3 }, graphs.GetRelations(graphId, 1).Select(r => r.ToId).OrderBy(id => id));
        }
    }
}
