/*
 * Pairs a DataId with an InputId; both are plain integers.
 */
namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputExistingDataIdData
    {
        public int DataId { get; set; }
        public int InputId { get; set; }
    }
}
