/*
 * Supplies a SQL Server backed report storage service and prepares the shared feature list for it.
 * GetPluginServices creates the service, registers a "reports" database schema, and registers
 * three converters that turn input arrays into DataTables for table-valued parameters. It then
 * strips every IReportStorage from the caller's list and returns the new service separately. It
 * changes the list passed in, so the caller's feature collection is altered as a side effect.
 * RegisterExternalResources has an empty body.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using welvanix.core.framework.data.database;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.report.interfaces;
using welvanix.technologies.storages.report.mssql.data;
using welvanix.technologies.storages.report.mssql.services;

namespace welvanix.technologies.storages.report.mssql.plugins
{
    /// <summary>
    /// Sealed plugin whose only state is a constant rank; every call builds fresh objects.
    /// </summary>
    public sealed class MsSqlStoragePlugin : IStoragePlugin
    {
        /// <summary>
        /// Plugins are started in order of this rank.
        /// </summary>
        public int InitializationRank => 1200;

        /// <summary>
        /// Order inside this method matters: the schema lookup runs over the list plus the new
        /// service, and the converters go to the command collection, all before the list is pruned.
        /// </summary>
        public Service[] GetPluginServices(List<IFeature> services)
        {
            var result = new Service[]
            {
                new MsSqlReportStorageService()
            };

            // Passing result lets the schema manager lookup also consider the freshly created
            // service, which is not yet in the list.
            registerDataBaseSchemas(services, result);

            registerTableParameterTypes(services);

            // Other IReportStorage services are removed, so this service is the only report
            // storage left.
            services.RemoveAll(s => s is IReportStorage);
            return result;
        }

        private void registerDataBaseSchemas(List<IFeature> services, Service[] result)
        {
            // Includes this plugin's own services in the lookup, so a schema manager among them
            // can be found.
            var dataBaseSchemaManager = services.Union(result).GetService<IDataBaseSchemaManager>(true);

            // Registers a single schema entry through a collection expression.
            dataBaseSchemaManager.RegisterSchema([
                new DataBaseSchemaData{SchemaId = "reports", Priority = 3}
            ]);
        }

        private void registerTableParameterTypes(List<IFeature> services)
        {
            // The command collection comes only from the existing features, not from result.
            IDataBaseCommandCollection dataBaseCommandCollection = services.GetService<IDataBaseCommandCollection>(true);
            // Each type turns an input array into a DataTable used as a table-valued parameter.
            // Column order has to match the SQL table type.
            dataBaseCommandCollection.RegisterTableParameterType(
                string.Empty,
                "reports.ReportFileTableType",
                parameter =>
                {
                    // A parameter of any other type makes this cast throw InvalidCastException. A
                    // null parameter passes the cast, but the foreach below then throws
                    // NullReferenceException. An empty array yields a table with both columns and
                    // no rows.
                    InputReportFileData[] data = (InputReportFileData[])parameter;
                    DataTable dataTable = new DataTable("Table");
                    dataTable.Columns.AddRange(new[]
                    {
                        new DataColumn("_file_name", typeof(string)),
                        new DataColumn("_file_content", typeof(byte[]))
                    });
                    foreach (var d in data)
                    {
                        // Rows.Add assigns values by position, so the arguments must stay in the
                        // same order as the columns added above.
                        dataTable.Rows.Add(
                            d.FileName,
                            d.FileContent
                        );
                    }
                    return dataTable;
                });

            dataBaseCommandCollection.RegisterTableParameterType(
                string.Empty,
                "reports.ReportPropertyTableType",
                parameter =>
                {
                    InputReportPropertyData[] data = (InputReportPropertyData[])parameter;
                    DataTable dataTable = new DataTable("Table");
                    dataTable.Columns.AddRange(new[]
                    {
                        new DataColumn("_name", typeof(string)),
                        new DataColumn("_value", typeof(string))
                    });
                    foreach (var d in data)
                    {
                        dataTable.Rows.Add(
                            d.Name,
                            d.Value
                        );
                    }
                    return dataTable;
                });

            dataBaseCommandCollection.RegisterTableParameterType(
                string.Empty,
                "reports.ReportResourceReferenceTableType",
                parameter =>
                {
                    // Here too, values are matched to columns only by position. For example,
                    // ResourceId lands in "_object_id" and InputResourceId in "_id" because of
                    // where they appear in the list, not because of their names.
                    InputReportResourceReferenceData[] data = (InputReportResourceReferenceData[])parameter;
                    DataTable dataTable = new DataTable("Table");
                    dataTable.Columns.AddRange(new[]
                    {
                        new DataColumn("_id", typeof(int)),
                        new DataColumn("_uri", typeof(string)),
                        new DataColumn("_uri_hash", typeof(byte[])),
                        new DataColumn("_claim_id", typeof(int)),
                        new DataColumn("_system_entr_point_id", typeof(int)),
                        new DataColumn("_scan_id", typeof(int)),
                        new DataColumn("_object_id", typeof(int)),
                        new DataColumn("_parent_object_id", typeof(int))
                    });
                    foreach (var d in data)
                    {
                        // Each input element produces exactly one eight-value row. Three elements
                        // give a three-row table.
                        dataTable.Rows.Add(
                            d.InputResourceId,
                            d.Uri,
                            d.UriHash,
                            d.ClaimId,
                            d.SystemEntryPointId,
                            d.ScanId,
                            d.ResourceId,
                            d.ParentResourceId
                        );
                    }
                    return dataTable;
                });
        }

        /// <summary>
        /// Registers nothing with the service manager.
        /// </summary>
        public void RegisterExternalResources(ServiceManager serviceManager)
        {
        }
    }
}
