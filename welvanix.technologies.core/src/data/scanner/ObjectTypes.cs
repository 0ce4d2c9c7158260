namespace welvanix.technologies.core.data.scanner
{
    /// <summary>
    /// Object type bits of resources and accounts: 0x40000000 marks containers, 0x20000000 leaves;
    /// the low bits name the kind.
    /// </summary>
    public static class ObjectTypes
    {
        public const int File = 0x40000001;
        public const int FileSystemDirectory = 0x40000020;
        public const int WindowsServer = 0x40000002;
        public const int ServerGroupFolder = 0x40000040;
        public const int DirectoryUser = 0x20000100;
        public const int DirectoryGroup = 0x20000200;
        public const int DirectoryComputer = 0x20000400;
        public const int Group = DirectoryGroup;
        public const int WindowsServerLocalUser = DirectoryUser;
        public const int WindowsServerLocalGroup = DirectoryGroup;

        public static bool IsTypeOf(this int objectType, int type) => (objectType & type) == type;
    }
}
