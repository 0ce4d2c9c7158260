/*
 * Byte constants for message severity: Error is 0, Warning 1.
 */
namespace welvanix.core.storages.mssql.constants
{
    public static class MessageSeverities
    {
        public const byte Error = 0;
        public const byte Warning = 1;
    }
}
