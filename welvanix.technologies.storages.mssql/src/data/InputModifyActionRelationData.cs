/*
 * Links a modify action Guid to a relation whose id is a long, tagged with an integer
 * RelationKind.
 */
using System;
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputModifyActionRelationData
    {
        public Guid ModifyActionId { get; set; }
        public long InputRelationId { get; set; }
        public int RelationKind { get; set; }
    }
}
