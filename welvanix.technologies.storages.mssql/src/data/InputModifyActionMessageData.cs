/*
 * Holds one message for a modify action, keyed by its Guid id and ordered by ItemOrder, with a
 * MessageId and parameter text.
 */
using System;
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputModifyActionMessageData
    {
        public Guid ModifyActionId { get; set; }
        public int ItemOrder { get; set; }
        public int MessageId { get; set; }
        public string MessageParameters { get; set; }
    }
}
