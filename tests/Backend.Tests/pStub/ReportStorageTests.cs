/*
 * Writes three reports through the storage reached over the in-memory bus. It then checks that a
 * query on ReportType returns only the matching reports, newest first. It also checks that stored
 * file bytes read back unchanged, and that deleting a report removes both its information and its
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;
using Xunit;

namespace Backend.Tests.pStub
{
    [Collection(nameof(StorageServer))]
    public class ReportStorageTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void ReportsAreQueriedByTheirTypeAndDeletedWithTheirFiles()
        {
            var server = StorageServer.Run(folder);
            var client = StorageServer.Client(folder, references => references.RegisterExternalFeatureReference<IReportStorage>("welvanix.storages.reports"));
            var reports = client.GetFeature<IReportStorage>();
            // Builds a report with a fresh id, a creation time daysAgo days back and one
            // three-byte file, so that ordering by age can be checked.
            ReportData report(string type, int daysAgo) => new ReportData
            {
                Information = new ReportInformationData { Id = Guid.NewGuid(), CreationTime = DateTime.UtcNow.AddDays(-daysAgo), Configuration = new ReportConfigurationData { ReportType = type, ReportFormat = "xlsx", Title = type } },
                Files = new Dictionary<string, byte[]> { { "report.xlsx", new byte[] { 1, 2, 3 } } }
            };
            var older = report("acl", 2);
            var newer = report("acl", 1);
            reports.WriteReport(older);
            reports.WriteReport(newer);
            reports.WriteReport(report("accounts", 0));

            var query = new StorageQueryData { Query = new QueryData { Operation = QueryData.ValueEqualOperation, Name = "ReportType", Value = "acl" } };
            // The query runs through ReceiveQueryStorageData with a query id. The two acl reports
            // must come back newest first (one day back, then two), and the accounts report not at
            // all.
            Assert.Equal(new[] { newer.Information.Id, older.Information.Id }, client.ReceiveQueryStorageData<ReportInformationData>(queryId => reports.QueryReportInformation(query, queryId)).Select(information => information.Id));
            Assert.Equal(new byte[] { 1, 2, 3 }, reports.ReadReportFiles(older.Information.Id)["report.xlsx"]);
            reports.DeleteReport(older.Information.Id);
            Assert.Equal(2, reports.GetAllReportInformationData().Length);
            // Reading the files of a deleted report is expected to throw KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => reports.ReadReportFiles(older.Information.Id));
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
        }
    }
}
