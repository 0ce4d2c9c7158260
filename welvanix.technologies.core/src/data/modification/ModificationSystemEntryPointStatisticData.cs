/*
 * Success and error counts of actions and problems for one system entry point, plus arrays of
 * result code statistics grouped under a string key.
 */
using System.Collections.Generic;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModificationSystemEntryPointStatisticData
    {
        public int SystemEntryPointId { get; set; }
        public int SuccessActionCount { get; set; }
        public int ErrorActionCount { get; set; }
        public int SuccessProblemCount { get; set; }
        public int ErrorProblemCount { get; set; }
        public Dictionary<string, ModificationResultCodeStatisticData[]> AnalyzerResultCodeStatistics { get; set; }
    }
}
