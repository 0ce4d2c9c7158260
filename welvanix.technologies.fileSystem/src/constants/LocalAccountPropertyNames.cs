/*
 * Constant property keys for local accounts. Note that Name uses the key "cn".
 */
namespace welvanix.technologies.fileSystem.constants
{
    public static class LocalAccountPropertyNames
    {
        public const string SchemaVersion = "schemaVersion";
        public const string ObjectSid = "objectSID";
        public const string Name = "cn";
        public const string Description = "description";
        public const string Member = "member";
    }
}
