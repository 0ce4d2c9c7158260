/*
 * Variable values of one modify action with its id; ModifyTaskParameter builds these from its
 * stored dictionary.
 */
using System;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModifyActionVariablesData
    {
        public Guid ModifyActionId { get; set; }
        public PropertyData[] VariableValues { get; set; }
    }
}
