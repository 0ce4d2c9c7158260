/*
 * Records that DependentActionId requires RequiredActionId through VariableId, all three held as
 * Guid values.
 */
using System;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputModifyActionDependencyData
    {
        public Guid DependentActionId { get; set; }
        public Guid RequiredActionId { get; set; }
        public Guid VariableId { get; set; }
    }
}
