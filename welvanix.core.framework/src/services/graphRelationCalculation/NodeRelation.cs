using System;
using welvanix.core.framework.data.graphRelation;

namespace welvanix.core.framework.services.graphRelationCalculation
{
   /// <summary>
   /// One relation of a source node; Add folds another path to the same target into it.
   /// </summary>
   internal sealed class NodeRelation
   {
      public NodeRelationData Relation { get; } = new NodeRelationData();

      /// <summary>
      /// A path through a node relation adds its direct and indirect paths one level deeper;
      /// targets in a loop are left to the loop handling, and unbounded counts stay unbounded.
      /// </summary>
      public void Add( bool isInLoop, NodeRelation nodeRelation )
      {
         if ( isInLoop || Relation.Level < 0 )
            return;

         var added = nodeRelation.Relation;
         if ( added.Level < 0 || added.Level == int.MaxValue )
         {
            Relation.IndirectCount = int.MaxValue;
            Relation.Level = int.MaxValue;
            return;
         }

         Relation.IndirectCount = (int)Math.Min( int.MaxValue, (long)Relation.IndirectCount + added.IndirectCount + (added.IsDirect ? 1 : 0) );
         Relation.Level = Math.Max( Relation.Level, added.Level + 1 );
      }
   }
}
