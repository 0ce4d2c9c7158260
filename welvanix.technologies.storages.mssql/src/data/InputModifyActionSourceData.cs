/*
 * Pairs an action's Guid with the Guid of its source action and holds nothing else.
 */
using System;
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputModifyActionSourceData
    {
        public Guid ActionId { get; set; }
        public Guid SourceActionId { get; set; }
    }
}
