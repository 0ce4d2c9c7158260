/*
 * Maps an analyzer result, by InputResultId and InputAnalyzerResultId, to a modify action's Guid
 * id at position ItemOrder.
 */
using System;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAnalyzerResultModifyActionMappingData
    {
        public int InputResultId { get; set; }
        public int InputAnalyzerResultId { get; set; }

        public Guid ModifyActionId { get; set; }
        public int ItemOrder { get; set; }
    }
}
