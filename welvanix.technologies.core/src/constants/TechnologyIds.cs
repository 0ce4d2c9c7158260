namespace welvanix.technologies.core.constants
{
    /// <summary>
    /// Ids of the technologies as entry points, resources and ACLs carry them.
    /// </summary>
    public static class TechnologyIds
    {
        public const int ActiveDirectory = 1;
        public const int FileSystem = 2;
        public const int WindowsLocalUserManager = 3;
        public const int EntraId = 4;
        public const int Teams = 5;
    }
}
