/*
 * Plugs the MS SQL storage into the service framework. GetPluginServices builds this plugin's
 * storage, cache, resolver and maintenance services, registers the "technologies" database schema
 * with its version 16 converter, and registers one converter per server table type that turns an
 * array of input records into a DataTable for a table-valued parameter. Both registrations read
 * the incoming service list before the competing storage implementations are removed from it.
 * RegisterExternalResources links the licence storage to a feature provided remotely rather than
 * to a local service.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using welvanix.core.framework.data.database;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.database;
using welvanix.technologies.storages.mssql.data;
using welvanix.technologies.storages.mssql.schemaConverters;
using welvanix.technologies.storages.mssql.services;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.technology;
using welvanix.technologies.core.interfaces.review;
using welvanix.technologies.core.services.accounts;
using welvanix.technologies.core.services.analysis;
using welvanix.core.framework.interfaces.licenses;

namespace welvanix.technologies.storages.mssql.plugins
{
    /// <summary>
    /// A plugin class for the MS SQL Server storage implementation.
    /// </summary>
    public sealed class MsSqlStoragePlugin: IStoragePlugin
    {
        /// <summary>
        /// A method for initialization rank.
        /// </summary>
        public int InitializationRank { get { return 1200; } }

        /// <summary>
        /// A method get plugin services.
        /// </summary>
        ///
        /// <param name="services"> The services. </param>
        ///
        /// <returns>
        /// An array of service.
        /// </returns>
        public Service[] GetPluginServices(List<IFeature> services)
        {
            // One account storage instance is created up front so that the same object is both
            // wrapped by AccountStorageService and registered as a service in its own right. Two
            // separate instances would not share state.
            MsSqlAccountStorageService accountStorage = new MsSqlAccountStorageService();
            // Each entry becomes a service of this plugin. The storage interfaces they implement
            // are the same ones removed from the incoming list further down.
            Service[] result = new Service[] {
                new MsSqlSystemStorageService(),
                new AccountStorageService(accountStorage, false),
                accountStorage,
                new MsSqlResourceStorageService(),
                new MsSqlAnalysisStorageService(),
                new MsSqlModificationStorageService(),
                new MsSqlDocumentationStorageService(),
                new MsSqlAccessRightCategoryStorageService(),
                new MsSqlTechnologyStorageService(),
                new MsSqlReviewSystemStorageService(),
                new MsSqlAnalyzerStorageService(),
                new AccountCacheService(),
                new MsSqlSystemScanTaskEventHandlerService(),
                new MsSqlRemoveOldAnalysisAndModificationsMaintenanceTaskService(),
                new AccountReferenceResolverService(),
                new NameToSidAccountReferenceTypeResolverService()
            };
            // The schema manager is resolved from the incoming services plus this plugin's own
            // services, and table types only from the incoming list. Both must happen before the
            // removals below, while the list is still complete.
            registerDataBaseSchemas(services, result);
            // Table type registration needs an IDataBaseCommandCollection from the incoming list
            // alone; unlike the schema manager, it is not searched for among this plugin's own
            // services in result.
            registerTableParameterTypes(services);

            // Every storage interface this plugin implements is stripped from the incoming list so
            // that earlier registrations cannot compete with the instances in result. This runs
            // after the schema and table type registration, so those lookups still see the full
            // incoming list. The plugin's own services are only in result, so none of them are
            // removed here.
            services.RemoveAll((IFeature s) => s is IAnalysisResultReadStorage);
            // Each call removes every incoming service that implements the named interface, even
            // when that service also implements interfaces not listed here, so a service with
            // several roles loses all of them at once.
            services.RemoveAll((IFeature s) => s is IAnalysisResultWriteStorage);
            services.RemoveAll((IFeature s) => s is IResourceStorage);
            services.RemoveAll((IFeature s) => s is IResourceScanStorage);
            services.RemoveAll((IFeature s) => s is IModificationStorage);
            services.RemoveAll((IFeature s) => s is IDocumentationReadStorage);
            services.RemoveAll((IFeature s) => s is IDocumentationWriteStorage);
            // The accountStorage instance created above is only in result, never in the incoming
            // list, so this removal cannot take it out.
            services.RemoveAll((IFeature s) => s is IAccountStorage);
            services.RemoveAll((IFeature s) => s is ISystemStorage);
            services.RemoveAll((IFeature s) => s is ITechnologyStorage);
            services.RemoveAll((IFeature s) => s is IReviewSystemStorage);
            services.RemoveAll((IFeature s) => s is IAnalyzerStorage);
            // The caller receives only this plugin's services; the trimmed incoming list is
            // changed in place through the reference it passed in.
            return result;
        }

        /// <summary>
        /// A method register data base schemas.
        /// </summary>
        ///
        /// <param name="services"> The services. </param>
        /// <param name="result">   The result. </param>
        private void registerDataBaseSchemas(List<IFeature> services, Service[] result)
        {
            // Union merges the incoming list with this plugin's services, so the schema manager
            // can come from either side. Union also drops an instance that appears in both.
            IDataBaseSchemaManager schemaManager = services.Union(result).GetService<IDataBaseSchemaManager>(true);
            // Declares the "technologies" schema. RepeatedSchemaVersions lists the versions the
            // schema manager treats as repeated, and Priority orders this schema against others
            // the manager knows.
            schemaManager.RegisterSchema(new DataBaseSchemaData[]
            {
                new DataBaseSchemaData { Priority = 2, SchemaId = "technologies", RepeatedSchemaVersions = [88, 106, 107] }
            });
            // The converter for the "technologies" schema targets version 16. The manager calls
            // PrepareSchema and FinalizeSchema around that step, and both hooks come from the same
            // converter instance so they can share state between the two calls.
            TechnologyScanV16SchemaConverter  technologyScanConverter = new TechnologyScanV16SchemaConverter();
            // Only SchemaId, TargetSchemaVersion and the two hooks are set on the converter
            // record; any other member keeps its default value. The SchemaId must equal the one
            // registered above, "technologies", or the converter is attached to a different
            // schema.
            schemaManager.RegisterSchemaConverter(new DataBaseSchemaConverter { SchemaId     = "technologies",
                                                                                TargetSchemaVersion  = 16,
                                                                                PrepareSchema  = technologyScanConverter.PrepareSchema,
                                                                                FinalizeSchema = technologyScanConverter.FinalizeSchema });
        }
        
        /// <summary>
        /// A method register table parameter types.
        /// </summary>
        ///
        /// <param name="services"> The services. </param>
        private void registerTableParameterTypes(List<IFeature> services)
        {
            // Each table type below turns an array of input records into a DataTable that is sent
            // as a table-valued parameter. The column names, their order and their CLR types must
            // match the server-side type named in the registration, or the command fails when it
            // is executed.
            IDataBaseCommandCollection dataBaseCommands = services.GetService<IDataBaseCommandCollection>(true);

            // Every registration in this method passes an empty string as its first argument and
            // the server type name as its second. The account table has eleven columns: the
            // account's own id, technology, claim, type and name, its state as flags, an active
            // flag and a deletion time, and the scan, resource and long resource reference it was
            // read from. _resource_reference_id is the only long column here, while the other id
            // columns are int.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AccountTableType",
                (value)=>
                {
                    // The value must be exactly an InputAccountData array. Any other type throws
                    // InvalidCastException, and a null array makes the foreach throw. An empty
                    // array yields a table with columns and no rows.
                    InputAccountData[] inputData = (InputAccountData[])value;
                    DataTable dataTable = new DataTable("Accounts");
                    dataTable.Columns.AddRange(new DataColumn[]
                    {
                        new DataColumn("_id", typeof(int)),
                        new DataColumn("_technology_id", typeof(int)),
                        new DataColumn("_claim_id", typeof(int)),
                        new DataColumn("_type", typeof(int)),
                        new DataColumn("_name", typeof(string)),
                        new DataColumn("_flags", typeof(int)),
                        new DataColumn("_is_active", typeof(bool)),
                        new DataColumn("_when_deleted", typeof(DateTime)),
                        new DataColumn("_scan_id", typeof(int)),
                        new DataColumn("_resource_id", typeof(int)),
                        new DataColumn("_resource_reference_id", typeof(long))
                    });
                    // Only AccountType, Flags and IsActive are checked with HasValue. Boxing a
                    // nullable that holds a value yields the plain value, so an AccountType of
                    // 0x20000100 arrives in the _type column as that int, while an AccountType
                    // without a value arrives as null.
                    foreach(InputAccountData accountData in inputData)
                    {
                        // Rows.Add maps values by position, so they must follow the column order
                        // declared above. Unset nullable fields are passed as null, which becomes
                        // DBNull in the row.
                        dataTable.Rows.Add(accountData.AccountId,
                                           accountData.TechnologyId,
                                           accountData.ClaimId,
                                           accountData.AccountType.HasValue ? (object)accountData.AccountType.Value : null,
                                           accountData.Name,
                                           accountData.Flags.HasValue ? (object)accountData.Flags.Value : null,
                                           accountData.IsActive.HasValue ? (object)accountData.IsActive : null,
                                           accountData.WhenDeleted,
                                           accountData.ScanId,
                                           accountData.ResourceId,
                                           accountData.ResourceReferenceId);
                    }
                    // A new DataTable is built on every call, so separate conversions share no
                    // rows or columns.
                    return dataTable;
                });

            // The converters below follow the same pattern: a hard cast of the input array, one
            // row per record, and values added by position in column order.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AccountReferenceTableType",
                (value)=>
                {
                    // An account reference row holds a byte[] hash next to the reference text, its
                    // reference type and the claim. This converter checks neither the hash length
                    // nor the reference text, so any limit on them rests with the server type.
                    InputAccountReferenceData[] inputData = (InputAccountReferenceData[])value;
                    DataTable dataTable = new DataTable("AccountReferences");
                    dataTable.Columns.AddRange(new DataColumn[]
                                               {
                                                   new DataColumn("_hash", typeof(byte[])),
                                                   new DataColumn("_reference", typeof(string)),
                                                   new DataColumn("_type", typeof(int)),
                                                   new DataColumn("_claim_id", typeof(int))
                                               });
                    // One row per reference, in input order. No duplicate hashes are removed here,
                    // so any uniqueness has to be enforced by the caller or the server.
                    foreach(InputAccountReferenceData accountReferenceData in inputData)
                    {
                        // The values go in exactly as the record holds them; nothing is cut or
                        // serialized here, unlike the name, description and skipped parent names
                        // of the resource table.
                        dataTable.Rows.Add(accountReferenceData.Hash,
                                           accountReferenceData.Reference,
                                           accountReferenceData.Type,
                                           accountReferenceData.ClaimId);
                    }
                    return dataTable;
                });
            
            // Pairs an existing data id with an input id, both as int columns, from
            // InputExistingDataIdData records, so a caller can relate ids it sent to the ids the
            // server holds.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.Int32MappingTableType",
                (data)=>
                {
                    InputExistingDataIdData[] inputData = (InputExistingDataIdData[])data;
                    // The DataTable name is not part of the type matching. The server type is
                    // chosen by the name given in the registration.
                    DataTable dataTable = new DataTable("AccountReferences");
                    dataTable.Columns.AddRange(new DataColumn[] { new DataColumn("_data_id", typeof(int)),
                                                                  new DataColumn("_input_id", typeof(int))
                                                                });
                    foreach(InputExistingDataIdData dataIdData in inputData)
                    {
                        // DataId goes first to match _data_id. As both columns are int, swapping
                        // the two arguments would raise no error and would silently map the ids
                        // the wrong way round.
                        dataTable.Rows.Add(dataIdData.DataId, dataIdData.InputId);
                    }
                    return dataTable;
                });
            
            // The same four columns as technologies.AccountReferenceTableType, with a leading int
            // _id, so references that already carry an id can be sent; the record type is
            // InputIdAccountReferenceData, not the one of the account reference table.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.IdAccountReferenceTableType",
                (value)=>
                {
                    InputIdAccountReferenceData[] inputData = (InputIdAccountReferenceData[])value;
                    DataTable dataTable = new DataTable("AccountReferences");
                    dataTable.Columns.AddRange(new DataColumn[]
                                               {
                                                   new DataColumn("_id", typeof(int)),
                                                   new DataColumn("_hash", typeof(byte[])),
                                                   new DataColumn("_reference", typeof(string)),
                                                   new DataColumn("_type", typeof(int)),
                                                   new DataColumn("_claim_id", typeof(int))
                                               });
                    foreach(InputIdAccountReferenceData accountReferenceData in inputData)
                    {
                        // Id takes position zero; the remaining four values follow in the same
                        // order as in the account reference table.
                        dataTable.Rows.Add(accountReferenceData.Id,
                                           accountReferenceData.Hash,
                                           accountReferenceData.Reference,
                                           accountReferenceData.Type,
                                           accountReferenceData.ClaimId);
                    }
                    return dataTable;
                });
       
            // Properties are name and value strings keyed by the object id and a byte[] hash; the
            // record's ObjectId fills the column named _id.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.PropertyTableType", 
                (value)=>
                {
                    InputObjectPropertyData[] inputData = (InputObjectPropertyData[])value;
                    DataTable dataTable = new DataTable("Properties");
                    dataTable.Columns.AddRange(new DataColumn[] { new DataColumn("_id", typeof(int)),
                                                                  new DataColumn("_hash", typeof(byte[])),
                                                                  new DataColumn("_name", typeof(string)),
                                                                  new DataColumn("_value", typeof(string))
                                                                });
                    foreach(InputObjectPropertyData propertyData in inputData)
                    {   
                        // Neither Name nor Value is shortened here, unlike the resource name and
                        // description, so any length limit on them rests with the server type.
                        dataTable.Rows.Add(propertyData.ObjectId,
                                           propertyData.Hash,
                                           propertyData.Name,
                                           propertyData.Value);
                    }
                    return dataTable;
                });
           
            // Messages of an object: its id and hash, a severity, an _item_order for their
            // sequence, a message id with its parameters string, the native message and native
            // code, and the technology id.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ObjectMessageTableType", 
                (value)=>
                {
                    InputObjectMessageData[] inputData = (InputObjectMessageData[])value;
                    DataTable dataTable = new DataTable("Messages");
                    dataTable.Columns.AddRange(new DataColumn[]
                    {
                        new DataColumn("_id", typeof(int)),
                        new DataColumn("_hash", typeof(byte[])),
                        new DataColumn("_severity", typeof(int)),
                        new DataColumn("_item_order", typeof(int)),
                        new DataColumn("_message_id", typeof(int)),
                        new DataColumn("_parameters", typeof(string)),
                        new DataColumn("_native_message", typeof(string)),
                        new DataColumn("_native_code", typeof(int)),
                        new DataColumn("_technology_id", typeof(int))
                    });
                    foreach(InputObjectMessageData messageData in inputData)
                    {
                        // ObjectId fills _id, as in the property table, so both tables key their
                        // rows by object id and hash. ItemOrder carries the order of an object's
                        // messages as data, since the rows themselves carry no position.
                        dataTable.Rows.Add(messageData.ObjectId,
                                           messageData.Hash,
                                           messageData.Severity,
                                           messageData.ItemOrder,
                                           messageData.MessageId,
                                           messageData.Parameters,
                                           messageData.NativeMessage,
                                           messageData.NativeCode,
                                           messageData.TechnologyId);
                    }
                    return dataTable;
                });

            // Two columns: the entry point id and the relative URI. This is the same pair
            // RelativeSystemEntryPointEqualityComparer compares, but no duplicates are removed
            // here and the URI keeps its case, so two URIs that differ only in case are sent as
            // two rows.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.RelativeSystemEntryPointTableType", 
                (value)=>
                {
                    InputRelativeSystemEntryPointData[] inputData = (InputRelativeSystemEntryPointData[])value;
                    DataTable dataTable = new DataTable("Messages");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_system_entry_point_id", typeof(int)),
                                                                new DataColumn("_relative_uri", typeof(string))});
                    foreach(InputRelativeSystemEntryPointData relativeSystemEntryPointData in inputData)
                    {
                        // SystemEntryPointId must come first to match _system_entry_point_id; the
                        // URI goes second.
                        dataTable.Rows.Add(relativeSystemEntryPointData.SystemEntryPointId,
                                           relativeSystemEntryPointData.RelativeUri);
                    }
                    return dataTable;
                });

            // Group relations of account history entries: the member side comes from the record
            // itself and the group side from its Relation, together with a direct flag, an
            // indirect count and a level. Both history ids are long columns.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AccountRelationTableType", 
                (value)=>
                {
                    InputAccountRelationData[] inputData = (InputAccountRelationData[])value;
                    DataTable dataTable = new DataTable("AccountRelations");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_member_history_id", typeof(long)),
                                                                new DataColumn("_group_history_id", typeof(long)),
                                                                new DataColumn("_is_direct", typeof(bool)),
                                                                new DataColumn("_indirect_count", typeof(int)),
                                                                new DataColumn("_level", typeof(int))});
                    foreach(InputAccountRelationData accountRelationData in inputData)
                    {
                        // Relation is dereferenced for every record, so each record must carry a
                        // non-null Relation or the whole conversion throws.
                        dataTable.Rows.Add(accountRelationData.AccountHistoryId,
                                           accountRelationData.Relation.RelatedAccountHistoryId,
                                           accountRelationData.Relation.IsDirect,
                                           accountRelationData.Relation.IndirectCount,
                                           accountRelationData.Relation.Level);
                    }
                    return dataTable;
                });

            // Twelve columns describe one access control entry: its id, the id of the account
            // reference it applies to, its type as a byte, a purpose, hierarchy flags as a short,
            // an inherited flag, and the right as a byte[] hash, flags, mask, name, text and
            // properties. The byte and short columns are the narrowest in this method.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AccessControlListEntryTableType", 
                (value)=>
                {
                    InputAccessControlListEntryData[] inputData = (InputAccessControlListEntryData[])value;
                    DataTable dataTable = new DataTable("ACEs");
                    dataTable.Columns.AddRange(new DataColumn[]
                    {
                        new DataColumn("_id", typeof(int)),
                        new DataColumn("_account_reference_id", typeof(int)),
                        new DataColumn("_type", typeof(byte)),
                        new DataColumn("_purpose", typeof(int)),
                        new DataColumn("_hierarchy_flags", typeof(short)),
                        new DataColumn("_is_inherited", typeof(bool)),
                        new DataColumn("_right_hash", typeof(byte[])),
                        new DataColumn("_right_flags", typeof(long)),
                        new DataColumn("_right_mask", typeof(long)),
                        new DataColumn("_right_name", typeof(string)),
                        new DataColumn("_right_text", typeof(string)),
                        new DataColumn("_right_properties", typeof(string))
                    });
                    foreach(InputAccessControlListEntryData aceData in inputData)
                    {
                        // RightFlags and RightMask go into long columns, so values wider than 32
                        // bits fit; the right name, text and properties follow as strings in the
                        // last three positions.
                        dataTable.Rows.Add(aceData.Id,
                                           aceData.AccountReferenceId,
                                           aceData.Type,
                                           aceData.Purpose,
                                           aceData.HierarchyFlags,
                                           aceData.IsInherited,
                                           aceData.RightHash,
                                           aceData.RightFlags,
                                           aceData.RightMask,
                                           aceData.RightName,
                                           aceData.RightText,
                                           aceData.RightProperties);
                    }
                    return dataTable;
                });

            // Links ACEs to ACLs: each row places one ACE id at one index within one ACL id, so an
            // ACL's entry order is given by _ace_index rather than by row order. Nothing here
            // stops the same ACE id from appearing under several ACL ids.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AccessControlListEntryMappingTableType", 
                (value)=>
                {
                    InputAccessControlListEntryMappingData[] inputData = (InputAccessControlListEntryMappingData[])value;
                    DataTable dataTable = new DataTable("Mapping");
                    dataTable.Columns.AddRange(new DataColumn[] { new DataColumn("_acl_id", typeof(int)),
                                                                  new DataColumn("_ace_id", typeof(int)),
                                                                  new DataColumn("_ace_index", typeof(int)) });
                    foreach(InputAccessControlListEntryMappingData mappingData in inputData)
                    {
                        // An ACL 7 holding ACE 12 at index 0 and ACE 15 at index 1 is sent as the
                        // rows (7, 12, 0) and (7, 15, 1).
                        dataTable.Rows.Add(mappingData.AclId,
                                           mappingData.AceId,
                                           mappingData.AceIndex);
                    }
                    return dataTable;
                });

            // One row per ACL: its id, a byte[] hash, the technology, the account reference id of
            // its owner, a protected flag and a properties string.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AccessControlListTableType", 
                (value)=>
                {
                    InputAccessControlListData[] inputData = (InputAccessControlListData[])value;
                    DataTable dataTable = new DataTable("ACLs");
                    dataTable.Columns.AddRange(new DataColumn[]
                    {
                        new DataColumn("_id", typeof(int)),
                        new DataColumn("_hash", typeof(byte[])),
                        new DataColumn("_technology_id", typeof(int)),
                        new DataColumn("_owner_account_reference_id", typeof(int)),
                        new DataColumn("_is_protected", typeof(bool)),
                        new DataColumn("_properties", typeof(string))
                    });
                    foreach(InputAccessControlListData aclData in inputData)
                    {
                        // Properties goes in as the record holds it, with no JSON serialization,
                        // unlike SkippedParentNames in the resource table.
                        dataTable.Rows.Add(aclData.Id,
                                           aclData.Hash,
                                           aclData.TechnologyId,
                                           aclData.OwnerAccountReferenceId,
                                           aclData.IsProtected,
                                           aclData.Properties);
                    }
                    return dataTable;
                });

            // Seventeen columns per resource cover its place in the tree (id, parent id, depth,
            // skipped parent names), where it was read (technology, entry point, claim), its URI
            // hash and relative URI, name, description, type, ACL id and long ACL flags, keyword
            // and classification ids, and a long size.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ResourceTableType", 
                (value)=>
                {
                    InputResourceData[] inputData = (InputResourceData[])value;
                    DataTable dataTable = new DataTable("Resources");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_id", typeof(int)),
                                                                new DataColumn("_parent_id", typeof(int)),
                                                                new DataColumn("_technology_id", typeof(int)),
                                                                new DataColumn("_system_entry_point_id", typeof(int)),
                                                                new DataColumn("_claim_id", typeof(int)),
                                                                new DataColumn("_skipped_parent_names", typeof(string)),
                                                                new DataColumn("_resource_uri_hash", typeof(byte[])),
                                                                new DataColumn("_relative_uri", typeof(string)),
                                                                new DataColumn("_name", typeof(string)),
                                                                new DataColumn("_description", typeof(string)),
                                                                new DataColumn("_type", typeof(int)),
                                                                new DataColumn("_acl_id", typeof(int)),
                                                                new DataColumn("_acl_flags", typeof(long)),
                                                                new DataColumn("_depth", typeof(int)),
                                                                new DataColumn("_keywords_id", typeof(int)),
                                                                new DataColumn("_classification_id", typeof(int)),
                                                                new DataColumn("_size", typeof(long))
                                                                });
                    // SkippedParentNames is sent as JSON text, so the names a and b become
                    // ["a","b"], and a null list stays null instead of becoming the text "null".
                    // Name is cut to its first 400 characters and Description to its first 1024,
                    // so a 500-character name arrives as 400 characters; shorter or null values
                    // pass unchanged. The record's Uri fills the _relative_uri column.
                    foreach(InputResourceData resourceData in inputData)
                    {
                        // Values are added by position, so each must line up with the column
                        // declared at the same index above.
                        dataTable.Rows.Add(resourceData.Id,
                                           resourceData.ParentId,
                                           resourceData.TechnologyId,
                                           resourceData.SystemEntryPointId,
                                           resourceData.ClaimId,
                                           resourceData.SkippedParentNames == null ? null : JsonConvert.SerializeObject(resourceData.SkippedParentNames),
                                           resourceData.UriHash,
                                           resourceData.Uri,
                                           resourceData.Name?.Length > 400 ? resourceData.Name.Substring(0, 400) : resourceData.Name,
                                           resourceData.Description?.Length > 1024 ? resourceData.Description.Substring(0, 1024) : resourceData.Description,
                                           resourceData.Type,
                                           resourceData.AclId,
                                           resourceData.AclFlags,
                                           resourceData.Depth,
                                           resourceData.KeywordsId,
                                           resourceData.ClassificationId,
                                           resourceData.Size);
                    }
                    return dataTable;
                });
            
            // One row per analysed object, identified within the write by _input_id, which is
            // filled from InputResultId. The analyzer result, modify action mapping and hint
            // tables carry that same value as _input_result_id, so rows sent in separate tables
            // can be matched on it. _input_resource_reference_id is an int column here.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AnalysisResultTableType",
                (value)=>
                {
                    InputAnalysisObjectResultData[] inputData = (InputAnalysisObjectResultData[])value;
                     DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{ new DataColumn("_input_id", typeof(int)),
                                                                 new DataColumn("_scan_id", typeof(int)),
                                                                 new DataColumn("_claim_id", typeof(int)),
                                                                 new DataColumn("_technology_id", typeof(int)),
                                                                 new DataColumn("_system_entry_point_id", typeof(int)),
                                                                 new DataColumn("_parent_resource_id", typeof(int)),
                                                                 new DataColumn("_resource_id", typeof(int)),
                                                                 new DataColumn("_input_resource_reference_id", typeof(int)),
                                                                 new DataColumn("_uri", typeof(string))
                    });
                    foreach(InputAnalysisObjectResultData resultData in inputData)
                    {
                        // InputResourceReferenceId corresponds to the _input_resource_reference_id
                        // of the resource reference table, which is filled there from the record's
                        // InputId.
                        dataTable.Rows.Add(resultData.InputResultId,
                                           resultData.ScanId,
                                           resultData.ClaimId,
                                           resultData.TechnologyId,
                                           resultData.SystemEntryPointId,
                                           resultData.ParentResourceId,
                                           resultData.ResourceId,
                                           resultData.InputResourceReferenceId,
                                           resultData.Uri);
                    }
                    return dataTable;
                });

            // Each analyzer result points to its analysis result through _input_result_id and gets
            // its own _input_analyzer_result_id; it also holds a count of child results, the
            // analyzer, claim and technology, and its description as an id plus a parameters
            // string.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AnalyzerResultTableType",
                (value)=>
                {
                    InputAnalyzerResultData[] inputData = (InputAnalyzerResultData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{ new DataColumn("_input_analyzer_result_id", typeof(int)),
                                                                 new DataColumn("_input_result_id", typeof(int)),
                                                                 new DataColumn("_children_result_count", typeof(int)),
                                                                 new DataColumn("_analyzer_id", typeof(int)),
                                                                 new DataColumn("_claim_id", typeof(int)),
                                                                 new DataColumn("_technology_id", typeof(int)),
                                                                 new DataColumn("_description_id", typeof(int)),
                                                                 new DataColumn("_description_parameters", typeof(string))
                    });
                    foreach(InputAnalyzerResultData resultData in inputData)
                    {
                        // InputAnalyzerResultId comes first and InputResultId second, the reverse
                        // of the order in the mapping and hint tables, so both lines must keep
                        // their place.
                        dataTable.Rows.Add(resultData.InputAnalyzerResultId,
                                           resultData.InputResultId,
                                           resultData.ChildrenResultCount,
                                           resultData.AnalyzerId,
                                           resultData.ClaimId,
                                           resultData.TechnologyId,
                                           resultData.DescriptionId,
                                           resultData.DescriptionParameters);
                    }
                    return dataTable;
                });
            
            // The first table here with a Guid column: _modify_action_id has to hold a
            // System.Guid, the type of the _id column in the modify action table.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AnalyzerResultModifyActionMappingTableType",
                (value)=>
                {
                    InputAnalyzerResultModifyActionMappingData[] inputData = (InputAnalyzerResultModifyActionMappingData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_input_result_id", typeof(int)),
                                                                new DataColumn("_input_analyzer_result_id", typeof(int)),
                                                                new DataColumn("_modify_action_id", typeof(Guid)),
                                                                new DataColumn("_item_order", typeof(int))});
                    foreach(InputAnalyzerResultModifyActionMappingData mappingData in inputData)
                    {
                        // Each row links an analyzer result to a modify action by Guid, and
                        // ItemOrder keeps the order of actions per result.
                        dataTable.Rows.Add( mappingData.InputResultId,
                                            mappingData.InputAnalyzerResultId,
                                            mappingData.ModifyActionId,
                                            mappingData.ItemOrder);
                    }
                    return dataTable;
                });

             // Eleven columns per hint: the result and analyzer result it belongs to, its own
             // _input_hint_id, its position in _item_order, claim, technology, the hint id, entry
             // point, analyzer, a resource reference and the parameters text. The hint id is an
             // int, as the ids in FileSystemAnalyzerHintIds are.
             dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AnalyzerHintTableType",
                (value)=>
                {
                    InputAnalyzerHintData[] inputData = (InputAnalyzerHintData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{   new DataColumn("_input_result_id", typeof(int)),
                                                                   new DataColumn("_input_analyzer_result_id", typeof(int)),
                                                                   new DataColumn("_input_hint_id", typeof(int)),
                                                                   new DataColumn("_item_order", typeof(int)),
                                                                   new DataColumn("_claim_id", typeof(int)),
                                                                   new DataColumn("_technology_id", typeof(int)),
                                                                   new DataColumn("_hint_id", typeof(int)),
                                                                   new DataColumn("_system_entry_point_id", typeof(int)),
                                                                   new DataColumn("_analyzer_id", typeof(int)),
                                                                   new DataColumn("_input_resource_reference_id", typeof(int)),
                                                                   new DataColumn("_hint_parameters", typeof(string))});
                    foreach(InputAnalyzerHintData hintData in inputData)
                    {
                        // InputHintId is the value the hint relation and hint message tables
                        // repeat, so each hint row needs a distinct one within a write for those
                        // rows to point at a single hint.
                        dataTable.Rows.Add(hintData.InputResultId,
                                           hintData.InputAnalyzerResultId,
                                           hintData.InputHintId,
                                           hintData.ItemOrder,
                                           hintData.ClaimId,
                                           hintData.TechnologyId,
                                           hintData.HintId,
                                           hintData.SystemEntryPointId,
                                           hintData.AnalyzerId,
                                           hintData.InputResourceReferenceId,
                                           hintData.HintParameters);
                    }
                    return dataTable;
                });

             // Relates a hint to another object through a long _input_relation_id and an int
             // _relation_kind; the modify action relation table uses the same two columns, keyed
             // by an action Guid instead.
             dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AnalyzerHintRelationTableType",
                (value)=>
                {
                    InputAnalyzerHintRelationData[] inputData = (InputAnalyzerHintRelationData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{ new DataColumn("_input_hint_id", typeof(int)),
                                                                 new DataColumn("_input_relation_id", typeof(long)),
                                                                 new DataColumn("_relation_kind", typeof(int))});
                    foreach(InputAnalyzerHintRelationData relationData in inputData)
                    {
                        // The values follow the column order: hint id, relation id, relation kind.
                        dataTable.Rows.Add( relationData.InputHintId,
                                            relationData.InputRelationId,
                                            relationData.RelationKind);
                    }
                    return dataTable;
                });

                // Messages of a hint, ordered by _item_order, each a message id plus a parameters
                // string; it has the same shape as the modify action message table, with an int
                // hint id in place of the action Guid.
                dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AnalyzerHintMessageTableType",
                (value)=>
                {
                    InputAnalyzerHintMessageData[] inputData = (InputAnalyzerHintMessageData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_input_hint_id", typeof(int)),
                                                                new DataColumn("_item_order", typeof(int)),
                                                                new DataColumn("_message_id", typeof(int)),
                                                                new DataColumn("_message_parameters", typeof(string))});
                    foreach(InputAnalyzerHintMessageData hintData in inputData)
                    {
                        dataTable.Rows.Add(hintData.InputHintId,
                                           hintData.ItemOrder,
                                           hintData.MessageId,
                                           hintData.MessageParameters);
                    }
                    return dataTable;
                });

             // Thirteen columns per modify action, keyed by the Guid _id, which other tables refer
             // to as _modify_action_id, _dependent_action_id, _required_action_id, _action_id and
             // _source_action_id. _analysis_id and _modification_id tie the action to an analysis
             // and a modification, _parameters_hash is a byte[], and _is_computed is a flag.
             dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ModifyActionTableType",
                (value)=>
                {
                    InputModifyActionData[] inputData = (InputModifyActionData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{   new DataColumn("_id", typeof(Guid)),
                                                                   new DataColumn("_analysis_id", typeof(int)),
                                                                   new DataColumn("_modification_id", typeof(int)),
                                                                   new DataColumn("_claim_id", typeof(int)),
                                                                   new DataColumn("_technology_id", typeof(int)),
                                                                   new DataColumn("_system_entry_point_id", typeof(int)),
                                                                   new DataColumn("_action_id", typeof(int)),
                                                                   new DataColumn("_analyzer_id", typeof(int)),
                                                                   new DataColumn("_input_resource_reference_id", typeof(int)),
                                                                   new DataColumn("_parameters_hash", typeof(byte[])),
                                                                   new DataColumn("_analysis_parameters", typeof(string)),
                                                                   new DataColumn("_modification_parameters", typeof(string)),
                                                                   new DataColumn("_is_computed", typeof(bool))});
                    foreach(InputModifyActionData actionData in inputData)
                    {
                        // The record's ActionParameters fills the _analysis_parameters column. The
                        // names differ, but position decides, so moving either of the two
                        // parameter lines would swap analysis and modification parameters without
                        // any error.
                        dataTable.Rows.Add(actionData.Id,
                                           actionData.AnalysisId,
                                           actionData.ModificationId,
                                           actionData.ClaimId,
                                           actionData.TechnologyId,
                                           actionData.SystemEntryPointId,
                                           actionData.ActionId,
                                           actionData.AnalyzerId,
                                           actionData.InputResourceReferenceId,
                                           actionData.ParametersHash,
                                           actionData.ActionParameters,
                                           actionData.ModificationParameters,
                                           actionData.IsComputed);
                    }
                    return dataTable;
                });

             // All three columns are Guids, so a caller must pass Guid values for the dependent
             // action, the required action and the required variable.
             dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ModifyActionDependencyTableType",
                (value)=>
                {
                    InputModifyActionDependencyData[] inputData = (InputModifyActionDependencyData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{ new DataColumn("_dependent_action_id", typeof(Guid)),
                                                                 new DataColumn("_required_action_id", typeof(Guid)),
                                                                 new DataColumn("_required_variable_id", typeof(Guid))});
                    foreach(InputModifyActionDependencyData dependencyData in inputData)
                    {
                        // Each dependency row pairs a dependent action with the action and the
                        // variable it requires, all identified by Guid.
                        dataTable.Rows.Add(dependencyData.DependentActionId,
                                           dependencyData.RequiredActionId,
                                           dependencyData.VariableId);
                    }
                    return dataTable;
                });

             // Pairs an action with a source action, both by Guid. There is no order column, so no
             // order among several sources of one action is carried.
             dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ModifyActionSourceTableType",
                (value)=>
                {
                    InputModifyActionSourceData[] inputData = (InputModifyActionSourceData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{ new DataColumn("_action_id", typeof(Guid)),
                                                                 new DataColumn("_source_action_id", typeof(Guid))});
                    foreach(InputModifyActionSourceData sourceData in inputData)
                    {
                        dataTable.Rows.Add(sourceData.ActionId,
                                           sourceData.SourceActionId);
                    }
                    return dataTable;
                });
            
             // Same shape as the hint relation table: a Guid action id in place of the int hint
             // id, then the long relation id and the int relation kind.
             dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ModifyActionRelationTableType",
                (value)=>
                {
                    InputModifyActionRelationData[] inputData = (InputModifyActionRelationData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{ new DataColumn("_modify_action_id", typeof(Guid)),
                                                                 new DataColumn("_input_relation_id", typeof(long)),
                                                                 new DataColumn("_relation_kind", typeof(int))});
                    foreach(InputModifyActionRelationData relationData in inputData)
                    {
                        dataTable.Rows.Add(relationData.ModifyActionId,
                                           relationData.InputRelationId,
                                           relationData.RelationKind);
                    }
                    return dataTable;
                });

                // One row per message of a modify action: the action Guid, the order of the
                // message, its id and its parameters string.
                dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ModifyActionMessageTableType",
                (value)=>
                {
                    InputModifyActionMessageData[] inputData = (InputModifyActionMessageData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_modify_action_id", typeof(Guid)),
                                                                new DataColumn("_item_order", typeof(int)),
                                                                new DataColumn("_message_id", typeof(int)),
                                                                new DataColumn("_message_parameters", typeof(string))});
                    foreach(InputModifyActionMessageData actionData in inputData)
                    {
                        dataTable.Rows.Add(actionData.ModifyActionId,
                                           actionData.ItemOrder,
                                           actionData.MessageId,
                                           actionData.MessageParameters);
                    }
                    return dataTable;
                });

            // Results of running a modify action within a modification: the action and
            // modification, the entry point, claim and technology, the target URI with a byte[]
            // hash, a finished flag, a result code, the native error message and code, and the
            // result variables as a string.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ModifyResultTableType",
                (value)=>
                {
                    InputModifyResultData[] inputData = (InputModifyResultData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{   new DataColumn("_result_id", typeof(int)),
                                                                   new DataColumn("_modification_id", typeof(int)),
                                                                   new DataColumn("_modify_action_id", typeof(Guid)),
                                                                   new DataColumn("_system_entry_point_id", typeof(int)),
                                                                   new DataColumn("_claim_id", typeof(int)),
                                                                   new DataColumn("_technology_id", typeof(int)),
                                                                   new DataColumn("_uri_hash", typeof(byte[])),
                                                                   new DataColumn("_uri", typeof(string)),
                                                                   new DataColumn("_is_finished", typeof(bool)),
                                                                   new DataColumn("_result_code", typeof(int)),
                                                                   new DataColumn("_native_error_message", typeof(string)),
                                                                   new DataColumn("_native_error_code", typeof(int)),
                                                                   new DataColumn("_result_variables", typeof(string)) });
                    foreach(InputModifyResultData resultData in inputData)
                    {
                        // Id fills _result_id, the only column in this table not named after its
                        // record field.
                        dataTable.Rows.Add(resultData.Id,
                                           resultData.ModificationId,
                                           resultData.ModifyActionId,
                                           resultData.SystemEntryPointId,
                                           resultData.ClaimId,
                                           resultData.TechnologyId,
                                           resultData.UriHash,
                                           resultData.Uri,
                                           resultData.IsFinished,
                                           resultData.ResultCode,
                                           resultData.NativeErrorMessage,
                                           resultData.NativeErrorCode,
                                           resultData.ResultVariables);
                    }
                    return dataTable;
                });

            // Carries only the id and the long ACL flags of a resource, the same type as
            // _acl_flags in the resource table, so flags can be sent without the other resource
            // columns.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ResourceAclFlagsTableType",
                (value)=>
                {
                    InputResourceAclFlagsData[] inputData = (InputResourceAclFlagsData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_id", typeof(int)),
                                                                new DataColumn("_acl_flags", typeof(long))});
                    foreach(InputResourceAclFlagsData resourceData in inputData)
                    {
                        dataTable.Rows.Add(resourceData.Id,
                                           resourceData.AclFlags);
                    }
                    return dataTable;
                });

            // Twelve columns describe a resource still to be processed during a scan: site, parent
            // resource id, folder flag, depth, its URI and scan URI, the parent's URI and scan
            // URI, the parent's saved resource id, skipped parent names, analyzer result ids and
            // the claim.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.UnprocessedScanResourceTableType",
                (value)=>
                {
                    InputUnprocessedScanResourceData[] inputData = (InputUnprocessedScanResourceData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_site_id", typeof(int)),
                                                                new DataColumn("_parent_resource_id", typeof(int)),
                                                                new DataColumn("_is_folder", typeof(bool)),
                                                                new DataColumn("_depth", typeof(int)),
                                                                new DataColumn("_uri", typeof(string)),
                                                                new DataColumn("_scan_uri", typeof(string)),
                                                                new DataColumn("_parent_uri", typeof(string)),
                                                                new DataColumn("_parent_scan_uri", typeof(string)),
                                                                new DataColumn("_saved_parent_resource_id", typeof(int)),
                                                                new DataColumn("_skipped_parent_names", typeof(string)),
                                                                new DataColumn("_analyzer_result_ids", typeof(string)),
                                                                new DataColumn("_claim_id", typeof(int)) });
                    foreach(InputUnprocessedScanResourceData resourceData in inputData)
                    {
                        // SkippedParentNames is serialized to JSON as in the resource table, while
                        // the record's AnalyzerResultResourceIds fills _analyzer_result_ids as it
                        // stands.
                        dataTable.Rows.Add(resourceData.SiteId,
                                           resourceData.ParentResourceId,
                                           resourceData.IsFolder,
                                           resourceData.Depth,
                                           resourceData.Uri,
                                           resourceData.ScanUri,
                                           resourceData.ParentUri,
                                           resourceData.ParentScanUri,
                                           resourceData.SavedParentResourceId,
                                           resourceData.SkippedParentNames == null ? null : JsonConvert.SerializeObject(resourceData.SkippedParentNames),
                                           resourceData.AnalyzerResultResourceIds,
                                           resourceData.ClaimId);
                    }
                    return dataTable;
                });

            // Maps an input account id (int) to a property id (long), one row per pair, so an
            // account with three properties is sent as three rows.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.AccountPropertyMappingTableType",
                (value)=>
                {
                    InputAccountPropertyMappingData[] inputData = (InputAccountPropertyMappingData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_input_account_id", typeof(int)),
                                                                new DataColumn("_property_id", typeof(long))});
                    foreach(InputAccountPropertyMappingData propertyMappingData in inputData)
                    {
                        dataTable.Rows.Add(propertyMappingData.InputAccountId,
                                           propertyMappingData.PropertyId);
                    }
                    return dataTable;
                });

            // Configuration values, each a string id and a string value within an int scope, one
            // row per value.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.TechnologyConfigurationTableType",
                (value)=>
                {
                    InputTechnologyConfigurationData[] inputData = (InputTechnologyConfigurationData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_scope_id", typeof(int)),
                                                                new DataColumn("_id", typeof(string)),
                                                                new DataColumn("_value", typeof(string))
                                                                });
                    foreach(InputTechnologyConfigurationData technologyConfiguration in inputData)
                    {
                        dataTable.Rows.Add(technologyConfiguration.ScopeId,
                                           technologyConfiguration.Id,
                                           technologyConfiguration.Value);
                    }
                    return dataTable;
                });

            // Seven columns per property definition: technology, name, display name, data type and
            // the hidden, read-only and single-value flags, the same seven values by name that
            // EntityPropertyHandler.ConfigurationData fills.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.TechnologyPropertyConfigurationTableType",
                (value)=>
                {
                    InputTechnologyPropertyConfigurationData[] inputData = (InputTechnologyPropertyConfigurationData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{
                        new DataColumn("_technology_id", typeof(int)),
                        new DataColumn("_name", typeof(string)),
                        new DataColumn("_display_name", typeof(string)),
                        new DataColumn("_data_type", typeof(int)),
                        new DataColumn("_is_hidden", typeof(bool)),
                        new DataColumn("_is_read_only", typeof(bool)),
                        new DataColumn("_is_single_value", typeof(bool))

                    });
                    // A property of technology 4 with data type 3, not hidden, read only and
                    // multi-valued is sent as the row (4, name, display name, 3, false, true,
                    // false).
                    foreach(var propertyConfiguration in inputData)
                    {
                        dataTable.Rows.Add(
                            propertyConfiguration.TechnologyId,
                            propertyConfiguration.Name,
                            propertyConfiguration.DisplayName,
                            propertyConfiguration.DataType,
                            propertyConfiguration.IsHidden,
                            propertyConfiguration.IsReadOnly,
                            propertyConfiguration.IsSingleValue
                            );
                    }
                    return dataTable;
                });

            // Resource references within a write: an int _input_resource_reference_id filled from
            // the record's InputId, the claim, a byte[] URI hash and the URI. The analysis result,
            // hint and modify action tables refer to these rows through that input id.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ResourceReferenceTableType",
                (value)=>
                {
                    InputResourceReferenceData[] inputData = (InputResourceReferenceData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_input_resource_reference_id", typeof(int)),
                                                                new DataColumn("_claim_id", typeof(int)),
                                                                new DataColumn("_uri_hash", typeof(byte[])),
                                                                new DataColumn("_uri", typeof(string))});
                    foreach(InputResourceReferenceData resourceReferenceData in inputData)
                    {
                        dataTable.Rows.Add(resourceReferenceData.InputId,
                                           resourceReferenceData.ClaimId,
                                           resourceReferenceData.UriHash,
                                           resourceReferenceData.Uri);
                    }
                    return dataTable;
                });

            // Per scan, a range given by the long values _left_bower and _right_bower and an int
            // _max_level, taken from the record as they are.
            dataBaseCommands.RegisterTableParameterType(string.Empty, "technologies.ResourceRangeTableType",
                (value)=>
                {
                    InputResourceRangeData[] inputData = (InputResourceRangeData[])value;
                    DataTable dataTable = new DataTable("Results");
                    dataTable.Columns.AddRange(new DataColumn[]{new DataColumn("_scan_id", typeof(int)),
                                                                new DataColumn("_left_bower", typeof(long)),
                                                                new DataColumn("_right_bower", typeof(long)),
                                                                new DataColumn("_max_level", typeof(int))});
                    foreach(InputResourceRangeData resourceRangeData in inputData)
                    {
                        dataTable.Rows.Add(resourceRangeData.ScanId,
                                           resourceRangeData.LeftBower,
                                           resourceRangeData.RightBower,
                                           resourceRangeData.MaxLevel);
                    }
                    return dataTable;
                });
        }

        /// <summary>
        /// A method register external resources.
        /// </summary>
        ///
        /// <param name="serviceManager"> The service manager. </param>
        public void RegisterExternalResources(ServiceManager serviceManager)
        {
            // The licence store is registered by the remote feature name
            // "welvanix.services.storage.license" instead of a local instance. That string must
            // match the name the remote side registers.
            serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ILicenseStorage>("welvanix.services.storage.license");
        }
    }
}
