/*
 * Holds one message on an object, keyed by a long ObjectId and a Hash, with a short Severity,
 * ItemOrder, MessageId and Parameters, plus native message text and code.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputObjectMessageData
    {
        public long ObjectId { get; set; }
        public byte[] Hash { get; set; }

        public short Severity { get; set; }
        public int ItemOrder { get; set; }
        public int MessageId { get; set; }
        public string Parameters { get; set; }

        public string NativeMessage { get; set; }
        public int NativeCode { get; set; }
        public int TechnologyId { get; set; }
    }
}
