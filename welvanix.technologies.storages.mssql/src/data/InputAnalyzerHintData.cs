/*
 * Holds one analyzer hint, linked to its result through InputResultId and InputAnalyzerResultId
 * and placed by ItemOrder, with hint, analyzer and entry point ids and parameter text.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAnalyzerHintData
    {
        public int InputResultId { get; set; }
        public int InputAnalyzerResultId { get; set; }
        /// <summary>
        /// The same InputHintId property appears on the hint message and hint relation records.
        /// </summary>
        public int InputHintId { get; set; }
        public int ItemOrder { get; set; }
        public int ClaimId { get; set; }
        public int TechnologyId { get; set; }
        public int HintId { get; set; }
        public int SystemEntryPointId { get; set; }
        public int AnalyzerId { get; set; }
        public int InputResourceReferenceId { get; set; }
        public string HintParameters { get; set; }
    }
}
