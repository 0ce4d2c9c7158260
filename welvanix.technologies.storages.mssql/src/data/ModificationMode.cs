namespace welvanix.technologies.storages.mssql.data
{
    /// <summary>
    /// Stored modification mode bits: the kind (512 scheduled; 256 manual, 1024 scripted and 2048 automatic in the
    /// maintenance cleanup) combined with how the run is started, e.g. 514 = scheduled on demand.
    /// </summary>
    public static class ModificationMode
    {
        public const int NextScan = 1;
        public const int DemandSynchronization = 2;
        public const int SchedulingLatency = 4;
        public const int ScheduledModification = 512;
    }
}
