/*
 * Stores and reads monitored systems and their entry points by calling named database procedures
 * through the inherited command executor and turning each returned DataSet into data objects.
 * Single-object reads check the result shape first and return null when it does not match, while
 * list reads return empty arrays. Properties travel both ways through two helpers: buildProperties
 * turns them into rows with a hash of each serialized property, and getProperties groups returned
 * property rows so each system or entry point can pick up its own. Entry point queries build a
 * where clause and an order-by from a query processor and either return a count or hand the items
 * to the service manager. Every call creates and disposes its own DataSet, so no result state is
 * kept between calls.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.storages.mssql.data;
using welvanix.technologies.storages.mssql.query;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace welvanix.technologies.storages.mssql.services
{
    /// <summary>
    /// Storage for monitored systems and their entry points, each read back with its properties
    /// from a second result table keyed by owner id.
    /// </summary>
    public sealed class MsSqlSystemStorageService: MsSqlTechnologiesBaseStorageService, ISystemStorage
    {
        /// <summary>
        /// Resolved at service initialization; entry point writes fall back to disallowing multiple
        /// entry points while it is null.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry = null;


        #region access functions

        /// <summary>
        /// Each row's first column is cast straight to int, so column 0 must hold an int; a null
        /// parameter set is passed because the procedure takes no input.
        /// </summary>
        public int[] GetSystemIds()
        {
            // The DataSet is disposed when the using block ends, but the ids have already been
            // copied into a new array by then, so the result stays valid.
            using(var dataSet= dataBaseCommandExecution.QueryCommand("technologies.getSystemIds", null))
            {
                List<int> resultSystemIds = new List<int>();
                // Any result shape other than exactly one table yields an empty array rather than
                // an error.
                if(dataSet.Tables.Count == 1)
                {
                    foreach(DataRow dataRow in dataSet.Tables[0].Rows)
                        resultSystemIds.Add((int)dataRow[0]);
                }

                return resultSystemIds.ToArray();
            }                       
        }

        /// <summary>
        /// Returns null when the procedure does not answer with exactly one row holding one column,
        /// the new id.
        /// </summary>
        public SystemData AddSystem(string name, string uri)
        {
            // Checks run before any database call, so an empty name or uri never reaches the
            // procedure; the exception carries the parameter name as its message.
            if(string.IsNullOrEmpty(name))
                throw new ArgumentException(nameof(name));
            if(string.IsNullOrEmpty(uri))
                throw new ArgumentException(nameof(uri));

            // A new system always starts with no properties: an empty array gives an empty
            // property table, and the returned object's Properties stay unset.
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.addSystem", 
                                                                        new Dictionary<string, object>
                                                                        {
                                                                            {"@Name", name },
                                                                            {"@Uri", uri },
                                                                            {"@Properties",  buildProperties(new PropertyData[0]) }
                                                                        }))                                                                      
            {
                // For example, one table with one row of one column gives that cell as the new id;
                // a row with two columns, or two rows, falls through to null.
                if(dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length == 1)
                    return new SystemData
                    {
                        Id = (int)dataSet.Tables[0].Rows[0][0],
                        Name = name,
                        Uri = uri
                    };

                // On null the caller gets no id back, and nothing here tells whether a row was
                // stored.
                return null;
            }
        }

        /// <summary>
        /// True only when the procedure answers with exactly one single-column row; any other shape
        /// is read as not updated.
        /// </summary>
        public bool UpdateSystem(SystemData system)
        {
            // system.Properties must also be non-null, because buildProperties loops over it and
            // is called while the parameters are built.
            if(system == null)
                throw new ArgumentException(nameof(system));
            if(string.IsNullOrEmpty(system.Name))
                throw new ArgumentException(nameof(system.Name));
            if(string.IsNullOrEmpty(system.Uri))
                throw new ArgumentException(nameof(system.Uri));

            // The whole property set is rebuilt from system.Properties and sent with every update,
            // together with id, name and uri.
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.updateSystem", 
                                                                            new Dictionary<string, object>
                                                                            {
                                                                                {"@Id", system.Id },
                                                                                {"@Name", system.Name },
                                                                                {"@Uri", system.Uri },
                                                                                {"@Properties", buildProperties(system.Properties) }
                                                                            }))
            {
                return dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length == 1;
            }
        }

        /// <summary>
        /// The first cell must hold an int; the empty parameter dictionary is passed because the
        /// procedure takes no input.
        /// </summary>
        public int GetSystemCount()
        {
            // Assumes the procedure always returns one row; an empty result throws instead of
            // returning zero.
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getSystemCount", new Dictionary<string, object>()))            
                return (int)dataSet.Tables[0].Rows[0][0];
        }

        /// <summary>
        /// The returned Id is the argument itself, not a value read from the row.
        /// </summary>
        public SystemData GetSystemById(int systemId)
        {
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getSystemById", new Dictionary<string, object>
                                                                                                   {
                                                                                                       {"@Id", systemId }
                                                                                                   }))
            {
                // Two tables are expected: the system row first, then its property rows; any other
                // shape returns null.
                if(dataSet.Tables.Count == 2 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length > 0)
                {
                    // Name and Uri are cast directly, so a DBNull in either column throws instead
                    // of giving null.
                    var systemData = new SystemData
                                    {
                                        Id = systemId,
                                        Name = (string)dataSet.Tables[0].Rows[0]["_name"],
                                        Uri = (string)dataSet.Tables[0].Rows[0]["_uri"]
                                    };

                    // All rows of the second table are grouped, but only the group keyed by
                    // systemId is used; rows for other ids are ignored.
                    var properties = getProperties(dataSet.Tables[1]);
                    // A system with no property rows gets an empty array, never null.
                    systemData.Properties = properties.TryGetValue(systemId, out var propertyDataList) ? propertyDataList.ToArray() : new PropertyData[0];

                    return systemData;
                }

                // Null covers both an unknown id and any unexpected result shape.
                return null;
            }
        }

        /// <summary>
        /// Unknown ids are skipped silently, so the result can be shorter than the input; this
        /// assumes two result tables are always returned.
        /// </summary>
        public SystemData[] GetSystemsByIds(int[] systemIds)
        {
            // The id array is passed to the procedure unchanged; unlike the claim mapping, a null
            // array is not replaced with an empty one.
            var systems = new List<SystemData>();
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getSystemsByIds", new Dictionary<string, object>
                                                                                                      {
                                                                                                          {"@Ids", systemIds }
                                                                                                      }))
            {
                // Properties are grouped once before the loop, so each row's lookup is a
                // dictionary hit rather than a new scan of the property table.
                var properties = getProperties(dataSet.Tables[1]);
                foreach(DataRow dataRow in dataSet.Tables[0].Rows)
                {
                    // Here the id comes from the _id column, since several systems come back and
                    // each must be matched to its properties.
                    var systemId = (int)dataRow["_id"];
                    var systemData = new SystemData
                                     {
                                         Id = systemId,
                                         Name = (string)dataRow["_name"],
                                         Uri = (string)dataRow["_uri"]
                                     };

                    // Each system takes only its own property group; a system with none gets an
                    // empty array.
                    systemData.Properties = properties.TryGetValue(systemId, out var propertyDataList) ? propertyDataList.ToArray() : new PropertyData[0];

                    systems.Add(systemData);
                }
            }

            // Order follows the rows of the first table, which need not match the order of the
            // requested ids.
            return systems.ToArray();
        }

        /// <summary>
        /// An empty uri is rejected before the lookup, the same way AddSystem checks its input.
        /// </summary>
        public SystemData GetSystemByUri(string uri)
        {
            if(string.IsNullOrEmpty(uri))
                throw new ArgumentException(nameof(uri));

            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getSystemByUri", new Dictionary<string, object>
                                                                                                    {
                                                                                                        {"@Uri", uri }
                                                                                                    }))
            {
                // Same two-table shape as the lookup by id; the id comes from the row because only
                // the uri is known here.
                if(dataSet.Tables.Count == 2 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length > 0)
                {
                    var systemId = (int)dataSet.Tables[0].Rows[0]["_id"];
                    var systemData = new SystemData
                                     {                                        
                                         Id = systemId,
                                         Name = (string)dataSet.Tables[0].Rows[0]["_name"],
                                         Uri = (string)dataSet.Tables[0].Rows[0]["_uri"]
                                     };

                    var properties = getProperties(dataSet.Tables[1]);
                    systemData.Properties = properties.TryGetValue(systemId, out var propertyDataList) ? propertyDataList.ToArray() : new PropertyData[0];

                    return systemData;
                }

                // Null means no single matching system row, or a result shape other than two
                // tables.
                return null;
            }
        }
        
        /// <summary>
        /// No result is read, so deleting an unknown id gives no sign to the caller.
        /// </summary>
        public void DeleteSystem(int systemId)
        {
            dataBaseCommandExecution.ExecuteCommand("technologies.deleteSystem", new Dictionary<string, object>
                                                                                 {
                                                                                     {"@Id", systemId }
                                                                                 });
        }

        /// <summary>
        /// systemEntryPoint is dereferenced at once, so a null argument throws before any database
        /// call.
        /// </summary>
        public SystemEntryPointData AddSystemEntryPoint(SystemEntryPointData systemEntryPoint)
        {
            // Asks the connector for this technology whether several entry points per system are
            // allowed; if the registry or connector is missing, false is sent.
            var allowMultipleEntryPoints = technologyConnectorRegistry?.GetTechnologyConnector(systemEntryPoint.TechnologyId)
                                                                       ?.ConfigurationConnector.AllowMultipleEntryPoints() ?? false;
            // A null Name is sent as an empty string; the keyword, classify and modify settings
            // are always sent as the serialized form of null, whatever the entry point holds.
            var commandParameters = new Dictionary<string, object>
                                    {
                                        {"@SystemId", systemEntryPoint.SystemId },
                                        {"@TechnologyId", systemEntryPoint.TechnologyId },
                                        {"@Name", systemEntryPoint.Name ?? String.Empty },
                                        {"@SiteId", systemEntryPoint.SiteId },
                                        {"@Uri", systemEntryPoint.Uri },
                                        {"@CredentialId", systemEntryPoint.CredentialId },
                                        {"@Properties", buildProperties(systemEntryPoint.Properties) },
                                        {"@ScanConfig", objectSerializer.Serialize(systemEntryPoint.ScanConfiguration) },
                                        {"@KeywordConfig", objectSerializer.Serialize<object>(null) },
                                        {"@ClassifyConfig", objectSerializer.Serialize<object>(null) },
                                        {"@ModifyConfig", objectSerializer.Serialize<object>(null) },
                                        {"@AllowMultipleEntryPoints", allowMultipleEntryPoints }
                                    };

            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.addSystemEntryPoint", commandParameters))
            {
                // Same single-cell shape check as AddSystem: one table, one row, one column
                // holding the new id.
                if(dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length == 1)
                {
                    // The caller's object is given the new id and returned, so the result is the
                    // same instance passed in.
                    systemEntryPoint.Id = (int)dataSet.Tables[0].Rows[0][0];
                    return systemEntryPoint;
                }

                // On this path the caller's object keeps its old Id, since the assignment only
                // happens on success.
                return null;
            }
        }

        /// <summary>
        /// Unlike the add path, SystemId is not sent and Name goes out as is, so a null Name is
        /// passed through without the empty-string fallback.
        /// </summary>
        public bool UpdateSystemEntryPoint(SystemEntryPointData systemEntryPoint)
        {
            var allowMultipleEntryPoints = technologyConnectorRegistry?.GetTechnologyConnector(systemEntryPoint.TechnologyId)
                                                                       ?.ConfigurationConnector.AllowMultipleEntryPoints() ?? false;
            // As in the add path, the three unused settings are sent as serialized null, and
            // Properties must not be null because buildProperties iterates it.
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.updateSystemEntryPoint",
                                                                                            new Dictionary<string, object>
                                                                                            {
                                                                                                {"@Id", systemEntryPoint.Id },
                                                                                                {"@TechnologyId", systemEntryPoint.TechnologyId },
                                                                                                {"@Name", systemEntryPoint.Name },
                                                                                                {"@SiteId", systemEntryPoint.SiteId },                                                                                                
                                                                                                {"@Uri", systemEntryPoint.Uri },
                                                                                                {"@CredentialId", systemEntryPoint.CredentialId },
                                                                                                {"@Properties", buildProperties(systemEntryPoint.Properties) },
                                                                                                {"@ScanConfig", objectSerializer.Serialize(systemEntryPoint.ScanConfiguration) },
                                                                                                {"@KeywordConfig", objectSerializer.Serialize<object>(null) },
                                                                                                {"@ClassifyConfig", objectSerializer.Serialize<object>(null) },
                                                                                                {"@ModifyConfig", objectSerializer.Serialize<object>(null) },
                                                                                                {"@AllowMultipleEntryPoints", allowMultipleEntryPoints }
                                                                                            }))
            {
                // True only for a single-cell answer, for example one row with one column; no rows
                // or extra columns count as not updated.
                return dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length == 1;
            }
        }

        /// <summary>
        /// Expects the entry point row in the first table and its property rows in the second; the
        /// row-to-object mapping is left to createSystemEntryPoint.
        /// </summary>
        public SystemEntryPointData GetSystemEntryPoint(int systemEntryPointId)
        {
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getSystemEntryPoint", 
                                                                                            new Dictionary<string, object>
                                                                                            {
                                                                                                {"@Id", systemEntryPointId }
                                                                                            }))
            {
                if(dataSet.Tables.Count == 2 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length > 0)
                {
                    var properties = getProperties(dataSet.Tables[1]);
                    // createSystemEntryPoint picks the property group keyed by the row's _id, so
                    // rows for other ids in the second table do no harm.
                    return createSystemEntryPoint(dataSet.Tables[0].Rows[0], properties);
                }

                // Null covers an unknown id as well as any other result shape.
                return null;
            }
        }

        /// <summary>
        /// Returns every entry point the procedure lists for the system, each with its own
        /// properties taken from the shared second table.
        /// </summary>
        public SystemEntryPointData[] GetSystemSystemEntryPoints(int systemId)
        {
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getSystemSystemEntryPoints",
                                                                                            new Dictionary<string, object>
                                                                                            {
                                                                                                {"@SystemId", systemId }
                                                                                            }))
            {
                // The list starts empty so that a system with no entry points gives an empty
                // array, not null.
                List<SystemEntryPointData> systemEntryPoints = new List<SystemEntryPointData>();
                // Rows are read only if both tables are present and the first has rows; otherwise
                // an empty array is returned.
                if(dataSet.Tables.Count == 2 && dataSet.Tables[0].Rows.Count > 0 && dataSet.Tables[0].Rows[0].ItemArray.Length > 0)
                {
                    var properties = getProperties(dataSet.Tables[1]);
                    foreach(DataRow dataRow in dataSet.Tables[0].Rows)
                        systemEntryPoints.Add(createSystemEntryPoint(dataRow, properties));
                }

                return systemEntryPoints.ToArray();
            }
        }

        /// <summary>
        /// Ids with no matching row simply produce no item, so the result can be shorter than the
        /// input and follows the procedure's row order.
        /// </summary>
        public SystemEntryPointData[] GetSystemEntryPoints(int[] systemEntryPointIds)
        {
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getSystemEntryPoints",
                                                                                            new Dictionary<string, object>
                                                                                            {
                                                                                                {"@Ids", systemEntryPointIds }
                                                                                            }))
            {
                List<SystemEntryPointData> systemEntryPoints = new List<SystemEntryPointData>();
                // Same shape rule as the lookup by system id: both tables present and at least one
                // row, else an empty array.
                if(dataSet.Tables.Count == 2 && dataSet.Tables[0].Rows.Count > 0 && dataSet.Tables[0].Rows[0].ItemArray.Length > 0)
                {
                    var properties = getProperties(dataSet.Tables[1]);
                    foreach(DataRow dataRow in dataSet.Tables[0].Rows)
                        systemEntryPoints.Add(createSystemEntryPoint(dataRow, properties));
                }

                return systemEntryPoints.ToArray();
            }
        }
        
        /// <summary>
        /// As with DeleteSystem, no result is read, so an unknown id passes unnoticed.
        /// </summary>
        public void DeleteSystemEntryPoint(int systemEntryPointId)
        {
            dataBaseCommandExecution.ExecuteCommand("technologies.deleteSystemEntryPoint", new Dictionary<string, object>
                                                                                           {
                                                                                               {"@Id", systemEntryPointId }
                                                                                           });
        }

        /// <summary>
        /// Builds the same sorting, paging and filter inputs as QuerySystemEntryPoints but asks for
        /// a single count cell instead of rows.
        /// </summary>
        public int GetQuerySystemEntryPointCount(StorageQueryData storageQuery)
        {
            try
            {
                // A new processor is made on each call, so no query state is shared between calls.
                var queryProcessor = new MsSqlSystemEntryPointQueryProcessor();
                // Without sorting the default order is used, ascending, because a null direction
                // is not 1.
                string orderBy = storageQuery.Sorting != null ? queryProcessor.GetOrderBy(storageQuery.Sorting.Name) : queryProcessor.GetDefaultOrderBy();
                // Direction 1 means descending; every other value, including null, sorts
                // ascending.
                orderBy = $"{orderBy} {(storageQuery.Sorting?.Direction == 1 ? "DESC" : "ASC")}";

                // The cast assumes this processor always produces a
                // MsSqlSystemEntryPointQueryResult.
                var msSqlQueryResult = (MsSqlSystemEntryPointQueryResult)queryProcessor.ProcessQuery(storageQuery.Query);
                // Paging is derived from the query: with no paging, @FirstIndex is 0 and @Count is
                // Int32.MaxValue (2147483647); a Count of 0 or -5 is raised to 1 by Math.Max. The
                // keys in $$ form carry the generated where text and the order-by, for example the
                // default order-by followed by " ASC" when Sorting is null.
                using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getQuerySystemEntryPointCount",
                                                                                                new Dictionary<string, object>
                                                                                                {                                                                                                                                                                            
                                                                                                    {"@FirstIndex", storageQuery.Paging?.StartIndex ?? 0 },
                                                                                                    {"@Count", Math.Max(storageQuery.Paging?.Count ?? Int32.MaxValue, 1) },
                                                                                                    {"$$WHERE$$", msSqlQueryResult.Where },
                                                                                                    {"$$ORDER_BY$$", orderBy }
                                                                                                }))
                {
                    // Only a single-cell answer is read, and that cell must hold an int; any other
                    // shape falls through to the final return of 0.
                    if(dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length == 1)
                        return (int)dataSet.Tables[0].Rows[0].ItemArray[0];
                }
            }
            catch(Exception exception)
            {
                // Any failure is logged and reported as a count of 0, so callers cannot tell an
                // error from an empty match.
                LogError(exception.ToString());
            }

            // Reached after an exception and after any unexpected result shape alike.
            return 0;
        }

        /// <summary>
        /// Results are not returned here; they are handed to the service manager under queryId, and
        /// false means either an error or a rejected hand-off.
        /// </summary>
        public bool QuerySystemEntryPoints(StorageQueryData storageQuery, Guid queryId)
        {
            // The sorting, paging and where building repeat the count method line for line, so a
            // count and its pages agree only while both keep the same rules.
            try
            {
                var queryProcessor = new MsSqlSystemEntryPointQueryProcessor();
                string orderBy = storageQuery.Sorting != null ? queryProcessor.GetOrderBy(storageQuery.Sorting.Name) : queryProcessor.GetDefaultOrderBy();
                orderBy = $"{orderBy} {(storageQuery.Sorting?.Direction == 1 ? "DESC" : "ASC")}";

                // The processor turns the storage query into where text; the same result type is
                // cast here as in the count method.
                var msSqlQueryResult = (MsSqlSystemEntryPointQueryResult)queryProcessor.ProcessQuery(storageQuery.Query);
                using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.querySystemEntryPoints",
                                                                                                new Dictionary<string, object>
                                                                                                {                                                                                                                                                                            
                                                                                                    {"@FirstIndex", storageQuery.Paging?.StartIndex ?? 0 },
                                                                                                    {"@Count", Math.Max(storageQuery.Paging?.Count ?? Int32.MaxValue, 1) },
                                                                                                    {"$$WHERE$$", msSqlQueryResult.Where },
                                                                                                    {"$$ORDER_BY$$", orderBy }
                                                                                                }))
                {
                    // With no matching rows the list stays empty, and the empty array is still
                    // handed on below, so the receiver gets a result for no matches too.
                    List<SystemEntryPointData> items = new List<SystemEntryPointData>();
                    if(dataSet.Tables.Count == 2 && dataSet.Tables[0].Rows.Count > 0 && dataSet.Tables[0].Rows[0].ItemArray.Length > 0)
                    {
                        var properties = getProperties(dataSet.Tables[1]);
                        foreach(DataRow dataRow in dataSet.Tables[0].Rows)
                        {                         
                              items.Add(createSystemEntryPoint(dataRow, properties));
                        }
                    }
                    
                    // The method's result is whatever the service manager reports for this
                    // hand-off, keyed by the caller's queryId.
                    return ServiceManager.SendStorageQueryResults(queryId, items.ToArray());
                }
            }
            catch(Exception exception)
            {
                // The full exception text is logged before false is returned, as in the count
                // method.
                LogError(exception.ToString());
            }

            return false;
        }

      

        /// <summary>
        /// There is no shape check, so a result with no table or no row throws instead of returning
        /// false.
        /// </summary>
        public bool ConnectSystemEntryPointToClaim(int systemEntryPointId, int claimId)
        {
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.connectSystemEntryPointToClaim",
                                                                                         new Dictionary<string, object>
                                                                                         {
                                                                                             {"@SystemEntryPointId", systemEntryPointId },
                                                                                             {"@ClaimId", claimId }
                                                                                         }))
            {
                // Reads the first cell as a success flag; only exactly 1 counts as connected.
                return (int)dataSet.Tables[0].Rows[0][0] == 1;
            }
        }

        /// <summary>
        /// Reuses the batch mapping with a one-element id array rather than calling a separate
        /// procedure.
        /// </summary>
        public int[] GetSystemEntryPointConnectedClaimIds(int systemEntryPointId)
        {
            // The mapping holds a key for every id seen in the rows, plus one extra key when there
            // are none.
            var systemEntryPointClaimMapping = GetSystemEntryPointClaimMapping(new int[] { systemEntryPointId});
            // If the entry point has no claims, the mapping holds only key -1, so an empty
            // array is returned.
            return systemEntryPointClaimMapping.TryGetValue(systemEntryPointId, out var claimIds) ? claimIds : new int[0];
        }

        /// <summary>
        /// One claim id is taken from _claim_id per row; an empty table gives an empty array, and
        /// any repeated ids are kept as returned.
        /// </summary>
        public int[] GetSystemConnectedClaimIds(int systemId)
        {
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getSystemClaimIds",
                                                                                         new Dictionary<string, object>
                                                                                         {
                                                                                             {"@SystemId", systemId }                                                                                             
                                                                                         }))
            {
                return dataSet.Tables[0].Rows.Cast<DataRow>()
                                             .Select(dataRow => (int)dataRow["_claim_id"])
                                             .ToArray();
            }
        }

        /// <summary>
        /// Rows must come grouped by entry point id; if one id appeared in two runs, the second Add
        /// would throw on the duplicate key.
        /// </summary>
        public Dictionary<int, int[]> GetSystemEntryPointClaimMapping(int[] systemEntryPointIds = null)
        {
            // A null id array is replaced with an empty one before the call.
            using(var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getSystemEntryPointClaimIds", new Dictionary<string, object>
                                                                                                                   {
                                                                                                                       {"@SystemEntryPointIds", systemEntryPointIds ?? Array.Empty<int>() }
                                                                                                                   }))
            {
                // Built in one pass over the rows, adding a key each time the entry point id
                // changes.
                Dictionary<int, int[]> systemEntryPointClaimMapping = new Dictionary<int, int[]>();

                // One buffer serves every group; ToArray copies it before Clear, so arrays already
                // stored in the mapping are not emptied.
                List<int> claimIds = new List<int>();
                // -1 marks that no row has been read yet, so the first row never triggers a flush.
                int previousSystemEntryPointId = -1;

                // For example, rows (5,10), (5,11), (7,12): the first row only sets the current id
                // to 5, the second adds 11 to the same group, the third sees 7 and stores 5 with
                // [10,11], and the final flush stores 7 with [12].
                foreach(DataRow dataRow in dataSet.Tables[0].Rows)
                {
                    int systemEntryPointId = CastValue<int>(dataRow["_system_entry_point_id"]);
                    // Ids of 0 or below are treated as "no group yet", so a group is only flushed
                    // once a positive id has been seen.
                    if(previousSystemEntryPointId > 0)
                    {
                        // A change of id closes the previous group; rows with the same id keep
                        // adding to the current buffer.
                        if(previousSystemEntryPointId != systemEntryPointId)
                        {
                            systemEntryPointClaimMapping.Add(previousSystemEntryPointId, claimIds.ToArray());
                            claimIds.Clear();
                        }
                    }

                    // The current id is updated before its claim is added, so the row's claim
                    // always lands in its own group.
                    previousSystemEntryPointId = systemEntryPointId;
                    claimIds.Add(CastValue<int>(dataRow["_claim_id"]));
                }

                // Flushes the last group; with no rows this adds key -1 with an empty array.
                systemEntryPointClaimMapping.Add(previousSystemEntryPointId, claimIds.ToArray());

                return systemEntryPointClaimMapping;
            }
        }

        /// <summary>
        /// Each column is cast directly, so a DBNull in any of them throws InvalidCastException.
        /// </summary>
        private SystemEntryPointData createSystemEntryPoint(DataRow dataRow, Dictionary<int, List<PropertyData>> objectProperties)
        {
            // The id is read first because it is both the object's Id and the key used to find its
            // properties.
            var systemEntryPointId = (int)dataRow["_id"];
            // The scan settings are stored as a serialized string in _scan_config and are
            // deserialized back into ScanConfigurationData here.
            var result = new SystemEntryPointData
            {
                Id = systemEntryPointId,
                SystemId = (int)dataRow["_system_id"],
                TechnologyId = (int)dataRow["_technology_id"],
                SiteId = (int)dataRow["_site_id"],
                CredentialId = (int)dataRow["_credential_id"],
                Name = (string)dataRow["_name"],
                Uri = (string)dataRow["_uri"],
                ScanConfiguration = objectSerializer.Deserialize<ScanConfigurationData>((string)dataRow["_scan_config"])
            };

            // Entry points with no property rows get an empty array.
            result.Properties = objectProperties.TryGetValue(systemEntryPointId, out var propertyDataList) ? propertyDataList.ToArray() : new PropertyData[0];

            return result;
        }

        #endregion

        #region helper functions

        /// <summary>
        /// Turns each property into an input row for the procedures; every row gets ObjectId 0, so
        /// no owner id is set here.
        /// </summary>
        private InputObjectPropertyData[] buildProperties(PropertyData[] properties)
        {
            var propertyTableDataSet = new List<InputObjectPropertyData>();
            // A null array throws here; callers must pass an empty array when there are no
            // properties.
            foreach (var property in properties)
            {
                // The property is serialized twice: whole for the hash, and below only its values
                // for the Value column.
                var serializedProperty = objectSerializer.Serialize(property);
                // The hash covers the whole serialized property, name and values, so a change in
                // either gives a new hash.
                var hash = hashing.GenerateHash(serializedProperty);

                // Name is copied as is, and Value holds the serialized values array that
                // getProperties later deserializes back into string[].
                propertyTableDataSet.Add(new InputObjectPropertyData
                                         {
                                             ObjectId = 0,
                                             Hash = hash,
                                             Name = property.Name,
                                             Value = objectSerializer.Serialize(property.Values)
                                         });
            }

            return propertyTableDataSet.ToArray();
        }

        /// <summary>
        /// Groups property rows by the owner id in column 0; columns 1 and 2 are the name and the
        /// serialized values array.
        /// </summary>
        private Dictionary<int, List<PropertyData>> getProperties(DataTable table)
        {
            // Each owner gets one list, created on its first row; later rows for the same owner
            // append to it in row order.
            Dictionary<int, List<PropertyData>> objectProperties = new Dictionary<int, List<PropertyData>>();
            foreach(DataRow dataRow in table.Rows)
            {
                // Column 0 must hold an int owner id, which is the key later matched against
                // system or entry point ids.
                var objectId = (int)dataRow[0];

                if(!objectProperties.TryGetValue(objectId, out var propertyList))
                {
                    propertyList = new List<PropertyData>();
                    objectProperties.Add(objectId, propertyList);
                }

                // Name and values go through CastValue; the values text is deserialized as a
                // string array, mirroring how buildProperties serializes property.Values.
                propertyList.Add(new PropertyData
                                 {
                                     Name = CastValue<string>(dataRow[1]),
                                     Values = objectSerializer.Deserialize<string[]>(CastValue<string>(dataRow[2]))
                                 });
            }

            // Owners with no property rows are absent from the map, which is why each caller falls
            // back to an empty array.
            return objectProperties;
        }

        #endregion

        /// <summary>
        /// Holds the single service name this storage reports to its base class.
        /// </summary>
        protected override string[] ServiceNames { get; } =
        [
            "welvanix.technologies.systemStorage"
        ];
    }
}
