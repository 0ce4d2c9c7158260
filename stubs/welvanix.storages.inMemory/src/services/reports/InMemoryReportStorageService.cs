// Stand-in for SQL Server: the reports in memory, in place of 029's MsSqlReportStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;

namespace welvanix.storages.inMemory.services.reports
{
    /// <summary>Reports with their files by id; the newest report comes first.</summary>
    public sealed class InMemoryReportStorageService : InMemoryStorageService, IReportStorage
    {
        private readonly Dictionary<Guid, ReportData> reports = new Dictionary<Guid, ReportData>();

        protected override string[] ServiceNames { get; } = { "welvanix.storages.reports" };

        public void WriteReport(ReportData report)
        {
            lock (access)
                reports[report.Information.Id] = Copy(report);
            notification.BroadcastNotify("welvanix.reports.reportsCreated", report.Information.Id);
        }

        public Dictionary<string, byte[]> ReadReportFiles(Guid reportId)
        {
            lock (access)
                return reports.TryGetValue(reportId, out var report) ? report.Files.ToDictionary(file => file.Key, file => file.Value) : throw new KeyNotFoundException("Report does not exist!");
        }

        public bool QueryReportInformation(StorageQueryData storageQuery, Guid queryId) =>
            ServiceManager.SendStorageQueryResults(queryId, InMemoryQuery.Page(GetAllReportInformationData().Where(information => InMemoryQuery.Matches(new InMemoryReportQueryProcessor(information), storageQuery.Query)), storageQuery.Paging));

        public ReportInformationData[] GetAllReportInformationData()
        {
            lock (access)
                return reports.Values.Select(report => Copy(report.Information)).OrderByDescending(information => information.CreationTime).ToArray();
        }

        public void DeleteReport(Guid reportId)
        {
            lock (access)
                reports.Remove(reportId);
            notification.BroadcastNotify("welvanix.reports.reportsDeleted", reportId);
        }
    }
}
