/*
 * Links a hint, by InputHintId, to a relation whose id is a long, tagged with an integer
 * RelationKind.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAnalyzerHintRelationData
    {
        public int InputHintId { get; set; }
        public long InputRelationId { get; set; }
        public int RelationKind { get; set; }
    }
}
