// Stand-in for SQL Server: the report filter of the in-memory report storage, in place of 029's MsSqlReportQueryProcessor.
using System;
using welvanix.technologies.core.services.query;
using welvanix.technologies.report.data;

namespace welvanix.storages.inMemory.services.reports
{
    /// <summary>Evaluates a report query on one report, over the fields the MS-SQL report query knows.</summary>
    public sealed class InMemoryReportQueryProcessor : InMemoryQueryProcessor<ReportInformationData>
    {
        private readonly ReportInformationData report;

        public InMemoryReportQueryProcessor(ReportInformationData report) => this.report = report;

        protected override ReportInformationData GetQueryObject() => report;

        protected override Func<ReportInformationData, object> GetFieldExtractor(string fieldName) => fieldName switch
        {
            "ReportId" => information => information.Id.ToString(),
            "ReportType" => information => information.Configuration.ReportType,
            "ReportFormat" => information => information.Configuration.ReportFormat,
            "AuthorId" => information => information.Configuration.AuthorUserId.ToString(),
            "ReportTitle" => information => information.Configuration.Title,
            _ => throw new NotSupportedException($"The field name {fieldName} is not supported for report queries.")
        };

        protected override Func<string, object> GetValueConverter(string fieldName) => value => fieldName == "ReportId" ? Guid.Parse(value).ToString() : value;
    }
}
