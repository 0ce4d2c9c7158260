namespace welvanix.technologies.fileSystem.data.analyzer
{
    /// <summary>
    /// Hint ids of the file system analyzers; the open share (1102) and custom share (1103) analyzers
    /// write theirs inline.
    /// </summary>
    public static class FileSystemAnalyzerHintIds
    {
        public const int InheritedSharePermissions = 1100;
        public const int EveryoneShareFullAccess = 1101;
        public const int RestrictedModify = 1104;
    }
}
