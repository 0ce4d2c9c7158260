using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModificationExecutionPlanData
    {
        public Guid[] FirstModifyActionSequenceIds { get; set; }
        public List<Guid> ModifyActionSequenceIds { get; set; }
    }
}
