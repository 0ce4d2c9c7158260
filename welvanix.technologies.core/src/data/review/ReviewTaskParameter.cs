/*
 * Input of a review task: pipeline and task ids, the modification and user, a window of analysis
 * results given by a first index and a count, and the analysis, scan and review system ids.
 */
using System;

namespace welvanix.technologies.core.data.review
{
    public sealed class ReviewTaskParameter
    {
        public Guid PipelineId { get; set; }
        public string PipelineTaskId { get; set; }
        public int ModificationId { get; set; }
        public int UserId { get; set; }
        public int FirstAnalysisResultIndex { get; set; }
        public int AnalysisResultCount { get; set; }
        public int[] AnalysisIds { get; set; }
        public int[] ScanIds { get; set; }
        public int[] ReviewSystemIds { get; set; }
    }
}
