namespace welvanix.technologies.core.data.modification
{
    /// <summary>
    /// Life cycle of a modification, as stored in ModificationInformationData.State.
    /// </summary>
    public static class ModificationState
    {
        public const int Created = 1;
        public const int Prepared = 2;
        public const int Scheduled = 3;
        public const int Executing = 4;
        public const int Executed = 5;
    }
}
