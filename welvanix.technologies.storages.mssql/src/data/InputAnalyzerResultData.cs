/*
 * Holds one analyzer result keyed by InputAnalyzerResultId under InputResultId, with a
 * ChildrenResultCount, the analyzer, claim and technology, and a description id with its
 * parameters.
 */
namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAnalyzerResultData
    {
        public int InputAnalyzerResultId { get; set; }
        public int InputResultId { get; set; }
        public int ChildrenResultCount { get; set; }
        public int AnalyzerId { get; set; }
        public int ClaimId { get; set; }
        public int TechnologyId { get; set; }
        public int DescriptionId { get; set; }
        public string DescriptionParameters { get; set; }
    }
}
