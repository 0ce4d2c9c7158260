/*
 * Pairs a long account history id with an AccountHistoryRelationData value from the core data
 * namespace.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAccountRelationData
    {
        public long AccountHistoryId { get; set; }
        public AccountHistoryRelationData Relation { get; set; }
    }
}
