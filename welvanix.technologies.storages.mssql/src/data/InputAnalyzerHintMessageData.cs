/*
 * Holds one message for a hint, keyed by InputHintId and ordered by ItemOrder, with a MessageId
 * and its parameter text.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAnalyzerHintMessageData
    {
        public int InputHintId { get; set; }
        public int ItemOrder { get; set; }
        public int MessageId { get; set; }
        public string MessageParameters { get; set; }
    }
}
