/*
 * Execution plan of a modification, held as two arrays of modify action sequence ids.
 */
using System;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModificationExecutionPlanData
    {
        public Guid[] FirstModifyActionSequenceIds { get; set; }
        public Guid[] ModifyActionSequenceIds { get; set; }
    }
}
