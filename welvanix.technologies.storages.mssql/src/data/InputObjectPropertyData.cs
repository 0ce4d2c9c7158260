/*
 * Holds one name and value property of an object identified by a long ObjectId plus a Hash byte
 * array.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputObjectPropertyData
    {
        public long ObjectId { get; set; }

        public byte[] Hash { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
