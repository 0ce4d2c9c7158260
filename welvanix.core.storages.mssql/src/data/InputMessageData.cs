/*
 * Carries a message text with its byte hash, technology id, native code and native text.
 */
namespace welvanix.core.storages.mssql.data
{
    public class InputMessageData
    {
        public byte[] Hash { get; set; }
        public string Message { get; set; }
        public int TechnologyId { get; set; }
        public int NativeCode { get; set; }
        public string NativeMessage { get; set; }
    }
}
