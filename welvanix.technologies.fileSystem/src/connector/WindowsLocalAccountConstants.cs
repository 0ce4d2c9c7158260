/*
 * Holds the folder names and the '/' separator used when splitting local account URIs.
 */
namespace welvanix.technologies.fileSystem.connector
{
    internal static class WindowsLocalAccountConstants
    {
        public const string GroupsFolderName = "groups";

        public const string UsersFolderName = "users";

        public static readonly char[] PathSeparator = new char[] { '/' };
    }
}
