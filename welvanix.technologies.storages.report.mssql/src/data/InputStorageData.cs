/*
 * Plain carrier types that WriteReport fills from a report's files, properties and resource
 * references, and then passes as values of its command parameters.
 */
namespace welvanix.technologies.storages.report.mssql.data
{
    public sealed class InputReportFileData
    {
        public string FileName { get; set; }
        public byte[] FileContent { get; set; }
    }

    public sealed class InputReportPropertyData
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public sealed class InputReportResourceReferenceData
    {
        /// <summary>
        /// WriteReport gives each reference a running number in input order, starting at 1, so
        /// three references get 1, 2 and 3.
        /// </summary>
        public int InputResourceId { get; set; }
        public string Uri { get; set; }
        public byte[] UriHash { get; set; }
        public int ClaimId { get; set; }
        public int SystemEntryPointId { get; set; }
        public int ScanId { get; set; }
        public int ResourceId { get; set; }
        public int ParentResourceId { get; set; }
    }
}
