namespace welvanix.technologies.core.data.modification
{
    /// <summary>
    /// Outcome of a modification, as stored in ModificationInformationData.Result.
    /// </summary>
    public static class ModificationResult
    {
        public const int Unknown = 0;
        public const int Succeeded = 1;
        public const int SucceededWithErrors = 2;
        public const int Canceled = 3;
        public const int Deleted = 4;
    }
}
