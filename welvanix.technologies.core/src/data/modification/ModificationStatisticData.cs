/*
 * Totals of succeeded and failed actions and problems for a modification, with the same four
 * counts broken down per system entry point.
 */
namespace welvanix.technologies.core.data.modification
{
    public sealed class ModificationStatisticData
    {
        public int SuccessActionCount { get; set; }
        public int ErrorActionCount { get; set; }
        public int SuccessProblemCount { get; set; }
        public int ErrorProblemCount { get; set; }
        public ModificationSystemEntryPointStatisticData[] SystemEntryPointStatistics { get; set; }
    }
}
