/*
 * Maps one AnalysisId to one ScanId; each instance holds a single pair.
 */
namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAnalysisScanMappingData
    {
        public int AnalysisId { get; set; }
        public int ScanId { get; set; }
    }
}
