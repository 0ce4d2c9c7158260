/*
 * Holds a pair of 32-bit integers named Value1 and Value2.
 */
namespace welvanix.core.storages.mssql.data
{
    public class InputInt32MappingData
    {
        public int Value1 { get; set; }
        public int Value2 { get; set; }
    }
}
