/*
 * Stores, reads, queries and deletes reports through named database commands run by the command
 * executor of the base class. WriteReport turns a report's information and files into one command
 * and then broadcasts a creation notice, and DeleteReport deletes and then broadcasts a deletion
 * notice. The reading methods pass their data set to getReportInformation. That method expects
 * report rows in the first table and resource references, account references and properties, each
 * keyed by report id, in the next three, and joins them in memory. QueryReportInformation reads
 * its results synchronously but streams them from a thread-pool worker, in chunks of at most 100,
 * to a queue named after the query id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.database;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services.threads;
using welvanix.technologies.core.data;
using welvanix.technologies.core.services.query;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;
using welvanix.technologies.storages.mssql.data;
using welvanix.technologies.storages.mssql.services;
using welvanix.technologies.storages.report.mssql.data;
using welvanix.technologies.storages.report.mssql.query;

namespace welvanix.technologies.storages.report.mssql.services
{
    /// <summary>
    /// The command executor, hashing, objectSerializer, threadPool, CastValue, GetUtcTime and
    /// LogError are not declared in this class, so they come from the base class.
    /// </summary>
    public sealed class MsSqlReportStorageService : MsSqlTechnologiesBaseStorageService, IReportStorage
    {
        /// <summary>
        /// Returns a new array on every access, so no caller can change a shared instance.
        /// </summary>
        protected override string[] ServiceNames { get { return new[] { "welvanix.storages.reports" }; } }

        /// <summary>
        /// Used only after a write or delete command has returned, to tell listeners which report
        /// changed.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private INotification notification;

        public void WriteReport(ReportData report)
        {
            // The lambda below captures this counter and increments it for each resource
            // reference.
            int resourceId = 1;
            // Every collection parameter is built with ToArray while the dictionary is being
            // filled, so all conversion, hashing and numbering finish before the command runs.
            // Null account references, resource references or properties become empty arrays.
            // Account references are first reduced with AccountReferenceEqualityComparer, so
            // duplicates are sent once, and each carries a hash from GetAccountReferenceHash.
            // Property values are serialized to one string per property, which
            // getReportInformation later deserializes back to a string array.
            dataBaseCommandExecution.ExecuteCommand("technologies.writeReport",
                                                    new Dictionary<string, object>()
                                                    {
                                                        { "@Id", report.Information.Id },
                                                        { "@CreationTime", report.Information.CreationTime },
                                                        { "@ReportType", report.Information.Configuration.ReportType },
                                                        { "@ReportFormat", report.Information.Configuration.ReportFormat },
                                                        { "@ConvertToPdf", report.Information.Configuration.ConvertToPdf },
                                                        { "@UserId", report.Information.Configuration.AuthorUserId },
                                                        { "@MainResultFileName", report.Information.Configuration.MainResultFileName },
                                                        { "@Title", report.Information.Configuration.Title },
                                                        { "@CultureName", report.Information.Configuration.CultureName },
                                                        { "@TimeZoneId", report.Information.Configuration.TimeZoneId },
                                                        { "@TimeZoneOffsetMinutes", report.Information.Configuration.TimeZoneOffsetMinutes },
                                                        {
                                                            "@ReportFiles", report.Files.Select(kvp => new InputReportFileData
                                                                                { FileName = kvp.Key, FileContent = kvp.Value }).ToArray()
                                                        },
                                                        { "@ReportAccountReferences", report.Information.Configuration.AccountReferences
                                                            ?.Distinct(new AccountReferenceEqualityComparer()).Select(ar => new InputIdAccountReferenceData
                                                            {
                                                                Id = 1,
                                                                Reference = ar.Id,
                                                                Type = ar.Type,
                                                                ClaimId = ar.ClaimId,
                                                                Hash = GetAccountReferenceHash(ar)
                                                            }).ToArray() ?? Array.Empty<InputIdAccountReferenceData>() },
                                                        { "@ReportResourceReferences", report.Information.Configuration.ResourceReferences?.Select(rr =>
                                                            new InputReportResourceReferenceData
                                                            {
                                                                InputResourceId = resourceId++,
                                                                Uri = rr.Uri,
                                                                UriHash = hashing.GenerateHash(rr.Uri),
                                                                ClaimId = rr.ClaimId,
                                                                SystemEntryPointId = rr.SystemEntryPointId,
                                                                ScanId = rr.ScanId,
                                                                ResourceId = rr.ResourceId,
                                                                ParentResourceId = rr.ParentResourceId
                                                            }).ToArray() ?? Array.Empty<InputReportResourceReferenceData>() },
                                                        { "@ReportProperties", report.Information.Configuration.Properties?.Select(p =>
                                                            new InputReportPropertyData
                                                            {
                                                                Name = p.Name,
                                                                Value = objectSerializer.Serialize(p.Values)
                                                            }).ToArray() ?? Array.Empty<InputReportPropertyData>() }
                                                    });

            // Runs only if ExecuteCommand returns normally, so a failed write broadcasts nothing.
            notification.BroadcastNotify("welvanix.reports.reportsCreated", report.Information.Id);
        }

        /// <summary>
        /// Returns the report's files keyed by file name.
        /// </summary>
        public Dictionary<string, byte[]> ReadReportFiles(Guid reportId)
        {
            using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.readReportFiles", new Dictionary<string, object>
            {
                { "@ReportId", reportId }
            }))
            {
                // A missing result table means the report is unknown. An existing report with no
                // files yields an empty dictionary.
                if (dataSet.Tables.Count == 0)
                    throw new KeyNotFoundException("Report does not exist!");

                // Both columns are cast directly, so each row needs a string name and a byte
                // array. ToDictionary throws if two rows share a file name.
                return dataSet.Tables[0].Rows.OfType<DataRow>().Select(dataRow => new KeyValuePair<string, byte[]>((string)dataRow["_file_name"], (byte[])dataRow["_file_content"])).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
        }

        /// <summary>
        /// Returns false when nothing matches or when any step before the hand-off throws. Returns
        /// true once streaming is scheduled, which is before the consumer has received the data.
        /// </summary>
        public bool QueryReportInformation(StorageQueryData storageQuery, Guid queryId)
        {
            try
            {
                // Always applied, so results come newest first whatever the query says.
                const string defaultOrderBy = "[_creation_time] DESC";

                // The processor's result is cast to MsSqlReportQueryResult. Any other result type
                // throws InvalidCastException, which the catch below turns into false.
                MsSqlReportQueryResult queryResult = (MsSqlReportQueryResult)new MsSqlReportQueryProcessor().ProcessQuery(storageQuery.Query);

                ReportInformationData[] results;
                // Without paging, the command starts at index 0 and asks for int.MaxValue rows,
                // which in effect means all of them.
                using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.queryReportInformation", new Dictionary<string, object>
                {
                    { "@FirstIndex", storageQuery.Paging?.StartIndex ?? 0 },
                    { "@Count", storageQuery.Paging?.Count ?? int.MaxValue },
                    { "$$WHERE$$", queryResult.Where },
                    { "$$ORDER_BY$$", defaultOrderBy }
                }))
                {
                    // The data set is disposed at the end of this block, so the results are
                    // converted into plain objects before it closes.
                    results = getReportInformation(dataSet);
                }
                // No stream is opened for an empty result.
                if (results.Length == 0)
                    return false;

                // The results are passed as the work item's state. The lambda runs after this
                // method returns, so the surrounding catch does not cover exceptions thrown inside
                // it.
                threadPool.QueueUserWorkItem(reportInformationItems =>
                {
                    // The queue name is the query id's string form, which lets the consumer find
                    // the stream by the id it already holds.
                    using (QueueSenderStream<ReportInformationData> sender = new QueueSenderStream<ReportInformationData>(ServiceManager, queryId.ToString(), 5))
                    {
                        // Full chunks reuse this one 100-element array, which is refilled before
                        // each write.
                        ReportInformationData[] items = new ReportInformationData[100];

                        // With 250 results the loop writes 100, 100 and then 50 items.
                        for (int i = 0; i < reportInformationItems.Length;)
                        {
                            // A smaller array is allocated only for the last partial chunk, so no
                            // stale items from the previous chunk are sent.
                            if (i + items.Length > reportInformationItems.Length)
                                items = new ReportInformationData[reportInformationItems.Length - i];

                            Array.Copy(reportInformationItems, i, items, 0, items.Length);

                            sender.Write(items);

                            // Advances by the size of the chunk just written, which ends the loop
                            // exactly at the last result.
                            i += items.Length;
                        }
                    }
                }, results, ThreadPoolService.Priority.High);

                return true;
            }
            catch (Exception e)
            {
                // Logs the whole exception text, including the stack trace, before reporting
                // failure.
                LogError(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads every stored report without paging or filtering, using the same conversion as the
        /// query path.
        /// </summary>
        public ReportInformationData[] GetAllReportInformationData()
        {
            using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getAllReportInformation", new Dictionary<string, object>()))
            {
                return getReportInformation(dataSet);
            }
        }

        /// <summary>
        /// The notice is sent only if the delete command returns normally.
        /// </summary>
        public void DeleteReport(Guid reportId)
        {
            dataBaseCommandExecution.ExecuteCommand(
            "technologies.deleteReport",
            new Dictionary<string, object>()
            {
                { "@ReportId", reportId }
            });
            notification.BroadcastNotify("welvanix.reports.reportsDeleted", reportId);
        }

        /// <summary>
        /// Groups the rows of tables 1 to 3 by report id first, so that each report row in table 0
        /// can then pick up its children by lookup. A report with no children in a table gets an
        /// empty array. Child rows whose report id has no row in table 0 are dropped.
        /// </summary>
        private ReportInformationData[] getReportInformation(DataSet dataSet)
        {
            Dictionary<Guid, List<ResourceReferenceData>> resourceReferences = new Dictionary<Guid, List<ResourceReferenceData>>();
            Dictionary<Guid, List<AccountReferenceData>> accountReferences = new Dictionary<Guid, List<AccountReferenceData>>();
            Dictionary<Guid, List<PropertyData>> properties = new Dictionary<Guid, List<PropertyData>>();

            List<ReportInformationData> results = new List<ReportInformationData>();

            // Resource reference rows give the technology id and the URI but no claim id, so those
            // fields differ from what WriteReport sent.
            foreach (DataRow row in dataSet.Tables[1].Rows)
            {
                Guid reportId = (Guid)row["_report_id"];
                List<ResourceReferenceData> resourceReference;
                if (!resourceReferences.TryGetValue(reportId, out resourceReference))
                {
                    resourceReference = new List<ResourceReferenceData>();
                    resourceReferences.Add(reportId, resourceReference);
                }
                // The stored object and parent object ids map back to ResourceId and
                // ParentResourceId.
                resourceReference.Add(
                    new ResourceReferenceData
                    {
                        SystemEntryPointId = (int)row["_system_entry_point_id"],
                        TechnologyId = (int)row["_technology_id"],
                        ScanId = (int)row["_scan_id"],
                        ResourceId = (int)row["_object_id"],
                        ParentResourceId = (int)row["_parent_object_id"],
                        Uri = (string)row["_uri"]
                    });
            }
            foreach (DataRow row in dataSet.Tables[2].Rows)
            {
                Guid reportId = (Guid)row["_report_id"];
                List<AccountReferenceData> accountReference;
                if (!accountReferences.TryGetValue(reportId, out accountReference))
                {
                    accountReference = new List<AccountReferenceData>();
                    accountReferences.Add(reportId, accountReference);
                }

                accountReference.Add(new AccountReferenceData
                {
                    Id = CastValue<string>(row["_reference"]),
                    Type = (int)row["_type"],
                    ClaimId = (int)row["_claim_id"]
                });
            }
            // Each property value is deserialized from the string that WriteReport produced with
            // objectSerializer.
            foreach (DataRow row in dataSet.Tables[3].Rows)
            {
                Guid reportId = (Guid)row["_report_id"];
                List<PropertyData> property;
                if (!properties.TryGetValue(reportId, out property))
                {
                    property = new List<PropertyData>();
                    properties.Add(reportId, property);
                }

                property.Add(new PropertyData
                {
                    Name = (string)row["_property_name"],
                    Values = objectSerializer.Deserialize<string[]>(CastValue<string>(row["_property_value"]))
                });
            }

            // Results follow the row order of table 0, so an order applied by the command, such as
            // the default newest-first order, is kept.
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                Guid reportId = (Guid)row["_id"];
                List<ResourceReferenceData> resourceReference;
                List<AccountReferenceData> accountReference;
                List<PropertyData> property;

                ReportInformationData reportInformation = new ReportInformationData
                {
                    Id = reportId,
                    CreationTime = (DateTime)row["_creation_time"],
                    Configuration = new ReportConfigurationData
                    {
                        AuthorUserId = (int)row["_user_id"],
                        ReportType = (string)row["_report_type"],
                        ReportFormat = (string)row["_report_format"],
                        ConvertToPdf = (bool)row["_convert_to_pdf"],
                        MainResultFileName = CastValue<string>(row["_main_result_file_name"]),
                        Title = CastValue<string>(row["_title"]),
                        CultureName = CastValue<string>(row["_culture_name"]),
                        TimeZoneId = CastValue<string>(row["_time_zone_id"]),
                        TimeZoneOffsetMinutes = (int)row["_time_zone_offset_minutes"],
                        ResourceReferences = resourceReferences.TryGetValue(reportId, out resourceReference) ? resourceReference.ToArray() : Array.Empty<ResourceReferenceData>(),
                        AccountReferences = accountReferences.TryGetValue(reportId, out accountReference) ? accountReference.ToArray() : Array.Empty<AccountReferenceData>(),
                        Properties = properties.TryGetValue(reportId, out property) ? property.ToArray() : Array.Empty<PropertyData>()
                    }
                };
                // The creation time read from the row goes through GetUtcTime before the report is
                // added to the results.
                reportInformation.CreationTime = GetUtcTime(reportInformation.CreationTime);
                results.Add(reportInformation);
            }

            return results.ToArray();
        }
    }
}
