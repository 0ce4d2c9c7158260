/*
 * Describes a range within one scan by a LeftBower and RightBower long pair and a MaxLevel.
 */
namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputResourceRangeData
    {
        public int ScanId { get; set; }
        public long LeftBower { get; set; }
        public long RightBower { get; set; }
        public int MaxLevel { get; set; }
    }
}
