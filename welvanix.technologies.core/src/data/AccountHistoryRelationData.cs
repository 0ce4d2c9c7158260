/*
 * Relates one account history entry to another by id, with a direct flag, an indirect count and a
 * level.
 */
namespace welvanix.technologies.core.data
{
    public sealed class AccountHistoryRelationData
    {
        public long RelatedAccountHistoryId { get; set; }
        public bool IsDirect { get; set; }
        public int IndirectCount { get; set; }
        public int Level { get; set; }
    }
}
