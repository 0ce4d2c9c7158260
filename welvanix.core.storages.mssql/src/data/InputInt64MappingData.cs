/*
 * Holds a pair of 64-bit integers named Value1 and Value2.
 */
namespace welvanix.core.storages.mssql.data
{
    public class InputInt64MappingData
    {
        public long Value1 { get; set; }
        public long Value2 { get; set; }
    }
}
