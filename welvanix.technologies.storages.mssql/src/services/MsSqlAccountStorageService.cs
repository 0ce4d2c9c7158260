/*
 * Stores and reads accounts, with their references, properties and group relations, in SQL Server
 * through named database commands. Writes build table-valued inputs in which each account gets a
 * dense input id and each reference is identified by its hash. Reads run
 * "technologies.getAccounts" with SQL fragments filled into placeholders, and getAccounts joins
 * the returned tables into AccountData before results go out in pages of 100. Activate seeds the
 * global well-known SIDs at read time zero, ahead of all scan data. Several write paths broadcast
 * "welvanix.cache.accountsChanged" only after their database command has run. A per-scan queue of
 * unprocessed references is filled, drained and cleared by the Enqueue, Dequeue and Clear methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services.threads;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.storages.mssql.data;
using welvanix.technologies.storages.mssql.query;

namespace welvanix.technologies.storages.mssql.services
{
    /// <summary>
    /// Serves as the account store and as a feature, but reports no implemented feature types and
    /// no service names. All of its state lives in the database apart from the three injected
    /// services below.
    /// </summary>
    public sealed class MsSqlAccountStorageService : MsSqlTechnologiesBaseStorageService, IAccountStorage, IFeature
    {
        /// <summary>
        /// Used to broadcast the account cache change message after AddUnresolvableAccounts,
        /// FinalizeReadTime and DeleteReadTimes have written to the database.
        /// </summary>
        [InjectedService(runLevel: RunLevel.Load)]
        private INotification notification = default;
        /// <summary>
        /// Read only in getAccounts when a well-known name is decoded. Access goes through
        /// null-conditionals, so without a cache or a claim the stored language string is used as
        /// is.
        /// </summary>
        [InjectedService(runLevel: RunLevel.Load)]
        private IClaimCache claimCache = default;
        /// <summary>
        /// Looked up once per account row in getAccounts by the row's technology id, so that a
        /// technology's account connector can replace the account before it is returned.
        /// </summary>
        [InjectedService(runLevel: RunLevel.Load)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry = default;

        /// <summary>
        /// Builds AccountData from a result set whose table order is fixed: 0 holds accounts, 1
        /// references, 2 properties, 3 relations keyed by member, and 4 relations keyed by group.
        /// With fewer than five tables the result is an empty array. Child rows are grouped by
        /// account id first, so each account row is joined in a single pass.
        /// </summary>
        private AccountData[] getAccounts(DataSet dataSet)
        {
            // Accounts are collected in the order of table 0, which is the order the query sorted
            // them in.
            var result = new List<AccountData>();
            // Table 4 is always present inside this block, so the later null check on its rows
            // never fires here.
            if (dataSet.Tables.Count >= 5)
            {
                // Only the row collections are kept. The maps below are filled from them before
                // table 0 is walked, because each account row needs all of its child rows at hand.
                var accountReferenceRows = dataSet.Tables[1].Rows;
                var accountPropertyRows = dataSet.Tables[2].Rows;
                var accountRelationRows = dataSet.Tables[3].Rows;
                var accountPropertyReferenceRows = dataSet.Tables.Count >= 5 ? dataSet.Tables[4].Rows : null;

                // Four lookups keyed by account id. References and properties are keyed by owning
                // account, relations by member in one map and by group in the other, so each
                // lookup costs one dictionary probe per account.
                var accountReferenceMap = new Dictionary<int, List<AccountReferenceData>>();
                var accountPropertyMap = new Dictionary<int, List<PropertyData>>();
                var memberRelationMap = new Dictionary<int, List<AccountRelationData>>();
                var memberOfRelationMap = new Dictionary<int, List<AccountRelationData>>();

                // Reference rows are appended per account in table order. An account id that never
                // appears here simply gets no list, and later an empty array.
                foreach (DataRow row in accountReferenceRows)
                {
                    var accountId = (int)row["_account_id"];
                    List<AccountReferenceData> accountReferences;
                    if (!accountReferenceMap.TryGetValue(accountId, out accountReferences))
                    {
                        accountReferences = new List<AccountReferenceData>();
                        accountReferenceMap.Add(accountId, accountReferences);
                    }
                    accountReferences.Add(new AccountReferenceData()
                    {
                        Id = (string)row["_reference"],
                        Type = (int)row["_type"],
                        ClaimId = (int)row["_claim_id"]
                    });
                }
                // Each property value column holds a serialized string array, which is
                // deserialized here into Values. The property id is read as a 64-bit value, so the
                // column must unbox as long.
                foreach (DataRow row in accountPropertyRows)
                {
                    var accountId = (int)row["_account_id"];
                    List<PropertyData> properties;
                    if (!accountPropertyMap.TryGetValue(accountId, out properties))
                    {
                        properties = new List<PropertyData>();
                        accountPropertyMap.Add(accountId, properties);
                    }
                    properties.Add(new PropertyData()
                    {
                        Id = (long)row["_id"],
                        Name = (string)row["_name"],
                        Values = objectSerializer.Deserialize<string[]>((string)row["_value"], true)
                    });
                }

                // Each relation row is filed under its member account. Together with the
                // group-keyed loop below, one account's rows feed both of its relation directions.
                foreach (DataRow row in accountRelationRows)
                {
                    var accountId = (int)row["_member_account_id"];
                    List<AccountRelationData> accountRelations;
                    if (!memberRelationMap.TryGetValue(accountId, out accountRelations))
                    {
                        accountRelations = new List<AccountRelationData>();
                        memberRelationMap.Add(accountId, accountRelations);
                    }
                    // In this map RelatedAccountId is the group account, so the list for a member
                    // account names the groups it belongs to, together with directness, indirect
                    // count and level.
                    accountRelations.Add(new AccountRelationData()
                    {
                        RelatedAccountId = (int)row["_group_account_id"],
                        IsDirect = Convert.ToBoolean(row["_is_direct"]),
                        IndirectCount = (int)row["_indirect_count"],
                        Level = (int)row["_level"]
                    });
                }
                if (accountPropertyReferenceRows != null)
                {
                    foreach (DataRow row in accountPropertyReferenceRows)
                    {
                        // The mirror of the loop above: the key is the group and RelatedAccountId
                        // is the member, so the list for a group names its members.
                        var accountId = (int)row["_group_account_id"];
                        List<AccountRelationData> memberAccountRelations;
                        if (!memberOfRelationMap.TryGetValue(accountId, out memberAccountRelations))
                        {
                            memberAccountRelations = new List<AccountRelationData>();
                            memberOfRelationMap.Add(accountId, memberAccountRelations);
                        }
                        memberAccountRelations.Add(new AccountRelationData()
                        {
                            RelatedAccountId = (int)row["_member_account_id"],
                            IsDirect = Convert.ToBoolean(row["_is_direct"]),
                            IndirectCount = (int)row["_indirect_count"],
                            Level = (int)row["_level"]
                        });
                    }
                }

                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    // CastValue is used instead of a direct cast, so a database null name comes
                    // through as null rather than failing the unboxing.
                    var idOrName = CastValue<string>(row["_name"]);
                    LanguageStringData wellKnownName = null;
                    var claimId = (int)row["_claim_id"];
                    // Names stored as ":=" followed by serialized JSON mark well-known accounts
                    // that carry no plain name. AddAccounts writes that prefix when Name is null,
                    // and this branch reverses it: Substring(2) strips ":=" and leaves the JSON
                    // for deserialization.
                    if (idOrName?.StartsWith(":={\"Id\":",StringComparison.Ordinal) == true) {
                        // GetClaimName is called with null. When the claim or its name is missing,
                        // name is null or empty and the decoded language string is used unchanged.
                        var name = claimCache?.GetClaim(claimId)?.GetClaimName(null);
                        // When the claim cache gives a claim name, the well-known name is wrapped
                        // into a combined language string together with that claim name. Otherwise
                        // the stored language string is used unchanged.
                        wellKnownName = string.IsNullOrEmpty(name) ? objectSerializer.Deserialize<LanguageStringData>(idOrName.Substring(2), true) : LanguageStringExtension.ToLanguageString(11200, name, objectSerializer.Deserialize<LanguageStringData>(idOrName.Substring(2), true));
                        // Name is cleared so callers see either Name or WellKnownName for an
                        // account, never the encoded marker string.
                        idOrName = null;
                    }

                    // The account id drives all four map lookups below, so it must match the
                    // _account_id and relation columns in the child tables.
                    var accountId = (int)row["_account_id"];
                    AccountReferenceData[] accountReferences;
                    PropertyData[] properties;
                    AccountRelationData[] memberRelations;
                    AccountRelationData[] memberOfRelations;
                    var technologyId = (int)row["_technology_id"];
                    // MemberRelations is taken from the group-keyed map and MemberOfRelations from
                    // the member-keyed map. For a group account, MemberRelations therefore lists
                    // its members, and MemberOfRelations lists the groups this account belongs to.
                    // Accounts without entries get empty arrays, never null.
                    var account = new AccountData()
                    {
                        Id = accountId,
                        HistoryId = CastValue<long>(row["_history_id"]),
                        TechnologyId = technologyId,
                        ClaimId = (int)row["_claim_id"],
                        Type = CastValue<int>(row["_type"]),
                        Name = idOrName,
                        WellKnownName = wellKnownName,
                        Flags = CastValue<int>(row["_flags"]),
                        IsActive = CastValue<bool>(row["_is_active"]),
                        ReadTime = new DateTime(CastValue<long>(row["_read_time_ticks"]), DateTimeKind.Utc),
                        WhenDeleted = GetUtcTime(row["_when_deleted"]),
                        ScanId = CastValue<int>(row["_scan_id"]),
                        ResourceId = CastValue<int>(row["_resource_id"]),
                        ResourceReferenceId = CastValue<long>(row["_resource_reference_id"]),
                        AccountReferences = accountReferenceMap.TryGetValue(accountId, out var accountReferenceList) ? accountReferenceList.ToArray() : [],
                        Properties = accountPropertyMap.TryGetValue(accountId, out var propertyList) ? propertyList.ToArray() : [],
                        MemberRelations = memberOfRelationMap.TryGetValue(accountId, out var memberRelationList) ? memberRelationList.ToArray() : [],
                        MemberOfRelations = memberRelationMap.TryGetValue(accountId, out var memberOfRelationList) ? memberOfRelationList.ToArray() : []
                    };
                    // If the technology has a connector, it may replace the account before it is
                    // returned. With no connector, the raw account is kept.
                    var technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(technologyId)?.AccountConnector;
                    // A connector whose PrepareAccount returns null also leaves the raw account in
                    // place, because of the null-coalescing fallback.
                    result.Add(technologyConnector?.PrepareAccount(ServiceManager, account) ?? account);
                }
            }
            // With fewer than five tables the list stays empty, so the result is an empty array
            // rather than null.
            return [.. result];
        }

        /// <summary>
        /// No feature types are reported, so this service announces no extra features beyond its
        /// interfaces.
        /// </summary>
        public override IEnumerable<Type> GetImplementedFeatures() => Type.EmptyTypes;

        /// <summary>
        /// An empty name list is given here, which the base storage service receives in place of
        /// any service names.
        /// </summary>
        protected override string[] ServiceNames { get; } = [];

        /// <summary>
        /// On activation, the global well-known SIDs are registered as accounts at read time zero,
        /// so they exist before any scan reads them.
        /// </summary>
        protected override void Activate()
        {
            // Base activation runs first, so everything below runs on an already activated base
            // service.
            base.Activate();

            // Each global well-known SID becomes an account with a single SID reference and no
            // Name. AddAccounts therefore stores ":=" followed by the serialized WellKnownName,
            // which getAccounts later turns back into WellKnownName.
            var accounts = new List<AccountData>();
            foreach (var wkn in WellKnownAccountReferences.WellKnownSids.Where(wkn => wkn.IsGlobal))
            {
                accounts.Add(new AccountData()
                {
                    AccountReferences = [wkn.Pattern.ToAccountReference(AccountReferenceTypes.SidType)],
                    IsActive = true,
                    WellKnownName = wkn.Name
                });
            }
            // Read time 0 (UTC) places these accounts ahead of every real scan read time. Only the
            // SID type is passed as unique, so uniqueness is checked on SIDs alone.
            AddAccounts(new DateTime(0, DateTimeKind.Utc), [.. accounts], [AccountReferenceTypes.SidType]);

            // The same global SIDs are collected a second time as plain reference rows. Each row
            // carries claim id 0 and the fixed one-byte hash shown, and none of them goes through
            // GetAccountReferenceHash.
            var accountReferences = new List<InputAccountReferenceData>();
            foreach (var wkn in WellKnownAccountReferences.WellKnownSids.Where(wkn => wkn.IsGlobal))
            {
                accountReferences.Add(new InputAccountReferenceData
                {
                    Reference = wkn.Pattern,
                    ClaimId = 0,
                    Type = AccountReferenceTypes.SidType,
                    Hash = [42]
                });
            }
            // Run as a command with no result read back, so nothing here depends on what
            // updateGlobalAccounts returns.
            this.dataBaseCommandExecution.ExecuteCommand("technologies.updateGlobalAccounts", new()
            {
                { "@AccountReferences", accountReferences.ToArray() }
            });
        }

        /// <summary>
        /// Returns the database account ids in the order of the input indexes of the accounts that
        /// were sent. Accounts whose references were all duplicates are left out, so the result can
        /// be shorter than the accounts array.
        /// </summary>
        public int[] AddAccounts(DateTime readTime, AccountData[] accounts, int[] uniqueAccountReferenceTypes)
        {
            // Hashes are stored as Base64 strings because byte arrays in a HashSet compare by
            // reference. Two equal hashes held as separate arrays would otherwise both pass.
            var addedAccountReferences = new HashSet<string>();
            var inputAccounts = new List<InputAccountData>();
            var inputAccountReferences = new List<InputIdAccountReferenceData>();
            var inputAccountPropertyMapping = new List<InputAccountPropertyMappingData>();
            // Example: accounts A, B and C, where all of B's references also appear on A. A gets
            // input id 0, B is skipped, and C gets input id 1.
            foreach (var account in accounts)
            {
                // The input id is the position within inputAccounts, not within accounts. Skipped
                // accounts do not use up an id, so ids stay dense from 0 upward.
                var inputAccountId = inputAccounts.Count;
                var accountReferenceCount = 0;
                foreach (var accountReference in account.AccountReferences)
                {
                    // The hash of the reference identifies it both for batch deduplication and in
                    // the database. The same hash function is used by every lookup method below.
                    var hash = GetAccountReferenceHash(accountReference);
                    // A reference is deduplicated across the whole batch by its hash. When two
                    // accounts share a reference, only the first one to appear keeps it.
                    if (addedAccountReferences.Add(Convert.ToBase64String(hash)))
                    {
                        var accountReferenceData = new InputIdAccountReferenceData()
                        {
                            Id = inputAccountId,
                            Hash = hash,
                            Reference = accountReference.Id,
                            Type = accountReference.Type,
                            ClaimId = accountReference.ClaimId
                        };
                        inputAccountReferences.Add(accountReferenceData);
                        accountReferenceCount++;
                    }
                }
                // An account left with no new reference is dropped entirely, together with its
                // property mappings, since nothing would identify it.
                if (accountReferenceCount > 0)
                {
                    // Built only after at least one reference was kept, so the input id here
                    // matches the Id already written into this account's reference rows.
                    var inputAccount = new InputAccountData()
                    {
                        AccountId = inputAccountId,
                        TechnologyId = account.TechnologyId,
                        ClaimId = account.ClaimId,
                        AccountType = account.Type,
                        Name = account.Name ?? $":=" + objectSerializer.Serialize(account.WellKnownName, false),
                        Flags = account.Flags,
                        IsActive = account.IsActive,
                        WhenDeleted = account.WhenDeleted,
                        ScanId = account.ScanId,
                        ResourceId = account.ResourceId,
                        ResourceReferenceId = account.ResourceReferenceId
                    };
                    inputAccounts.Add(inputAccount);
                    // Only property ids are sent, as mappings from input account to property.
                    // Property names and values are not written by this method.
                    foreach (var property in account.Properties)
                    {
                        var mapping = new InputAccountPropertyMappingData
                        {
                            InputAccountId = inputAccountId,
                            PropertyId = property.Id,
                        };
                        inputAccountPropertyMapping.Add(mapping);
                    }
                }
            }
            // A null uniqueAccountReferenceTypes falls back to all reference types, so every
            // reference type is then checked for uniqueness.
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.addAccounts", new()
                {
                    { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() },
                    { "@Accounts", inputAccounts.ToArray() },
                    { "@AccountReferences", inputAccountReferences.ToArray() },
                    { "@AccountPropertyMapping", inputAccountPropertyMapping.ToArray() },
                    { "@UniqueAccountReferenceTypes", uniqueAccountReferenceTypes ?? AccountReferenceTypes.AllAccountReferenceTypes }
                }, 1);

            // A SortedList keyed by input id keeps the returned ids in input order, whatever order
            // the rows come back in. A repeated input id keeps the last row.
            var accountIds = new SortedList<int, int>();
            // Any other table count leaves the list empty, and the method returns an empty array.
            if (dataSet.Tables.Count == 1)
            {
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    // Example: rows (input 2, account 90) and (input 0, account 70) come back in
                    // that order. The sorted list yields [70, 90], matching input ids 0 and 2.
                    accountIds[(int)row["_input_id"]] = (int)row["_account_id"];
                }
            }
            // Only the ids are returned, not the input ids, so callers must map positions back
            // through the accounts that were actually kept.
            return [.. accountIds.Values];            
        }

        /// <summary>
        /// Flattens a map from account history id to relations into one row per relation. Each row
        /// carries its history id, so an empty dictionary sends an empty table.
        /// </summary>
        public void SetRelations(DateTime readTime, Dictionary<long, AccountHistoryRelationData[]> memberOfRelations)
        {
            var accountRelations = new List<InputAccountRelationData>();
            foreach (var memberOfRelation in memberOfRelations)
            {
                accountRelations.AddRange(memberOfRelation.Value.Select(relation => new InputAccountRelationData
                {
                    AccountHistoryId = memberOfRelation.Key,
                    Relation = relation
                }));
            }
            // This write sends no cache notification, unlike AddUnresolvableAccounts and
            // FinalizeReadTime.
            this.dataBaseCommandExecution.ExecuteCommand("technologies.setAccountRelations", new()
            {
                { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() },
                { "@AccountRelations", accountRelations.ToArray() }
            });
        }

        /// <summary>
        /// Records references that could not be resolved as placeholder accounts. They have no
        /// type, name or flags and are marked deleted at readTime. Null and empty references are
        /// skipped, and duplicates inside the batch are sent once.
        /// </summary>
        public void AddUnresolvableAccounts(DateTime readTime, AccountReferenceData[] accountReferences)
        {
            // An empty or null batch returns here, before any command runs or any notification
            // goes out.
            if (accountReferences == null || accountReferences.Length == 0)
            {
                return;
            }

            var addedAccountReferences = new HashSet<string>();
            var inputAccounts = new List<InputAccountData>();
            var inputAccountReferences = new List<InputIdAccountReferenceData>();
            // Placeholder ids start at 1 and go up only for references actually sent, so each id
            // pairs one account with one reference.
            var accountId = 1;
            foreach (var accountReference in accountReferences)
            {
                // A reference with an empty id is skipped before hashing, so it neither uses up a
                // placeholder id nor reaches the database.
                if (accountReference == null || string.IsNullOrEmpty(accountReference.Id))
                {
                    continue;
                }

                // Duplicates are found by hash, as in AddAccounts, so the first occurrence wins
                // and later equal references are dropped.
                var hash = GetAccountReferenceHash(accountReference);
                if (addedAccountReferences.Add(Convert.ToBase64String(hash)))
                {
                    // Type, name, flags and active state are all null, and WhenDeleted is the read
                    // time. The stored account therefore exists only as an already deleted
                    // placeholder for the reference.
                    inputAccounts.Add(new InputAccountData()
                    {
                        AccountId = accountId,
                        AccountType = null,
                        Name = null,
                        Flags = null,
                        IsActive = null,
                        WhenDeleted = readTime.ToSqlDateTime()
                    });

                    var accountReferenceData = new InputIdAccountReferenceData()
                    {
                        Id = accountId,
                        Hash = hash,
                        Reference = accountReference.Id,
                        Type = accountReference.Type,
                        ClaimId = accountReference.ClaimId
                    };
                    inputAccountReferences.Add(accountReferenceData);

                    accountId++;
                }
            }            
            // The same addAccounts command as in AddAccounts runs here, but through
            // ExecuteCommand, so the resulting ids are not read. Every reference type counts as
            // unique. If every reference was null or repeated, the command still runs with empty
            // tables.
            this.dataBaseCommandExecution.ExecuteCommand("technologies.addAccounts", new()
                {
                    { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() },
                    { "@Accounts", inputAccounts.ToArray() },
                    { "@AccountReferences", inputAccountReferences.ToArray() },
                    { "@AccountPropertyMapping", Array.Empty<InputAccountPropertyMappingData>() },
                    { "@UniqueAccountReferenceTypes", AccountReferenceTypes.AllAccountReferenceTypes }
                });

            // Caches are told only after the write. A failing command throws before any
            // notification goes out.
            this.notification.BroadcastNotify("welvanix.cache.accountsChanged",readTime.Ticks.ToSqlDateTimeTicks());
        }

        /// <summary>
        /// Passes only the read time and scan id to the database. No cache notification follows
        /// this write.
        /// </summary>
        public void InheritAccounts(DateTime readTime, int scanId)
        {
            this.dataBaseCommandExecution.ExecuteCommand("technologies.inheritAccounts", new()
            {
                { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() },
                { "@ScanId", scanId }
            });
        }

        /// <summary>
        /// Only the scan id is passed, whereas the clear inside DequeueScanAccountReferences passes
        /// a site id as well.
        /// </summary>
        public void ClearScanAccountReferences(int scanId)
        {
            this.dataBaseCommandExecution.ExecuteCommand("technologies.clearScanUnprocessedAccountReferences", new()
            {
                { "@ScanId", scanId }
            });
        }

        /// <summary>
        /// References are sent as id, type and claim id without a hash. A null array makes the LINQ
        /// Select throw ArgumentNullException before any command runs.
        /// </summary>
        public void EnqueueScanAccountReferences(int scanId, int siteId, int credentialId, AccountReferenceData[] accountReferences)
        {
            this.dataBaseCommandExecution.ExecuteCommand("technologies.enqueueUnprocessedAccountReferences", new()
            {
                { "@ScanId", scanId },
                { "@SiteId", siteId },
                { "@CredentialId", credentialId },
                {
                    "@UnprocessedAccountReferences",
                    accountReferences.Select(ar => new InputAccountReferenceData()
                    {
                        Reference = ar.Id,
                        Type = ar.Type,
                        ClaimId = ar.ClaimId
                    }).ToArray()
                }
            });
        }

        /// <summary>
        /// Takes up to maxAccountReferenceCount queued references for the scan and site. The
        /// credential id comes from the first row only, on the assumption that one batch shares a
        /// single credential. An empty batch clears the queue for the scan and site, and
        /// CredentialId then stays 0.
        /// </summary>
        public ScanAccountReferencesData DequeueScanAccountReferences(int scanId, int siteId, int maxAccountReferenceCount)
        {
            // The row limit is passed to the database as @MaxCount, so the batch size is decided
            // by the query.
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.dequeueUnprocessedAccountReferences", new()
            {
                { "@ScanId", scanId },
                { "@SiteId", siteId },
                { "@MaxCount", maxAccountReferenceCount },
            });
            // Zero serves as "not yet known" for the credential id.
            var credentialId = 0;
            var result = new List<AccountReferenceData>();
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                // A row whose credential id reads as 0 does not fix the value, so the next row's
                // credential id is tried.
                if (credentialId == 0)
                {
                    credentialId = CastValue<int>(row["_credential_id"]);
                }
                result.Add(new AccountReferenceData()
                {
                    Id = CastValue<string>(row["_reference"]),
                    Type = CastValue<int>(row["_type"]),
                    ClaimId = CastValue<int>(row["_claim_id"])
                });
            }
            // Example: a dequeue that returns no rows issues clearUnprocessedAccountReferences for
            // the same scan and site, and then returns an empty reference array with CredentialId
            // 0.
            if (result.Count == 0)
            {
                this.dataBaseCommandExecution.ExecuteCommand("technologies.clearUnprocessedAccountReferences", new()
                {
                    { "@ScanId", scanId },
                    { "@SiteId", siteId },
                });
            }
            // The result always has a non-null reference array, even when the queue was empty.
            return new ScanAccountReferencesData()
            {
                CredentialId = credentialId,
                AccountReferences = [.. result]
            };
        }

        /// <summary>
        /// Closes one read time in the database and then tells the caches about it, keyed by the
        /// read time in SQL ticks.
        /// </summary>
        public void FinalizeReadTime(DateTime readTime)
        {
            this.dataBaseCommandExecution.ExecuteCommand("technologies.finalizeAccountReadTime", new()
            {
                { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() }
            });
            // The notification follows finalization, so caches reload only data that is complete.
            this.notification.BroadcastNotify("welvanix.cache.accountsChanged", readTime.Ticks.ToSqlDateTimeTicks());
        }

        /// <summary>
        /// Reads table 0 only and maps each row to a claim and technology pair with the claim's
        /// short name and fully qualified domain name. Database nulls pass through CastValue.
        /// </summary>
        public TechnologyClaimData[] GetTechnologyClaims()
        {
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccountTechnologyClaims");
            var result = new List<TechnologyClaimData>();
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                result.Add(new TechnologyClaimData()
                {
                    ClaimId = CastValue<int>(row["_claim_id"]),
                    TechnologyId = CastValue<int>(row["_technology_id"]),
                    ClaimShortName = CastValue<string>(row["_short_name"]),
                    ClaimFullQualifiedDomainName = CastValue<string>(row["_full_qualified_domain_name"])
                });
            }
            return [.. result];
        }

        /// <summary>
        /// The reference is looked up by its hash, not by its id string, so the reference's type
        /// and claim id both take part in matching.
        /// </summary>
        public int GetAccountId(AccountReferenceData accountReference)
        {
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccountId", new()
            {
                { "@Hash", GetAccountReferenceHash(accountReference) }
            });
            // Returns -1 unless the query gives exactly one row with exactly one column.
            return dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length == 1 ? (int)dataSet.Tables[0].Rows[0][0] : -1;
        }

        /// <summary>
        /// The value is unboxed with a direct cast, so the column must come back as a 64-bit
        /// integer, or an InvalidCastException is thrown.
        /// </summary>
        public long GetAccountHistoryId(DateTime readTime, AccountReferenceData accountReference)
        {
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccountHistoryId", new()
            {
                { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() },
                { "@Hash", GetAccountReferenceHash(accountReference) }
            });
            return dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length == 1 ? (long)dataSet.Tables[0].Rows[0][0] : -1L;
        }

        /// <summary>
        /// No empty-input shortcut exists here, so even an empty array runs the query and returns
        /// what table 0 holds.
        /// </summary>
        public int[] GetAccountIds(AccountReferenceData[] accountReferences)
        {
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccountIds", new()
            {
                { "@Hashes", accountReferences.Select(GetAccountReferenceHash).ToArray() }
            });
            // Rows are taken in the order the database returns them. The result can be shorter
            // than the input when some references have no account, so its positions need not match
            // the input.
            var result = new int[dataSet.Tables[0].Rows.Count];
            for (var i = 0; i < dataSet.Tables[0].Rows.Count; i++)
            {
                var row = dataSet.Tables[0].Rows[i];
                result[i] = (int)row[0];
            }
            return result;
        }

        /// <summary>
        /// Null and empty input return an empty array without touching the database.
        /// </summary>
        public long[] GetAccountHistoryIds(DateTime readTime, AccountReferenceData[] accountReferences)
        {
            if (accountReferences == null || accountReferences.Length == 0)
            {
                return Array.Empty<long>();
            }
            // A single reference goes through the single-value query. It returns -1 when nothing
            // is found, whereas the batch path drops unknown references.
            if (accountReferences.Length == 1)
            {
                return [GetAccountHistoryId(readTime, accountReferences[0])];
            }

            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccountHistoryIds", new()
            {
                { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() },
                { "@Hashes", accountReferences.Select(GetAccountReferenceHash).ToArray() }
            });
            // Same positional handling as GetAccountIds: rows are taken in database order, and
            // unknown references are absent rather than marked with -1.
            var result = new long[dataSet.Tables[0].Rows.Count];
            for (var i = 0; i < dataSet.Tables[0].Rows.Count; i++)
            {
                var row = dataSet.Tables[0].Rows[i];
                result[i] = (long)row[0];
            }
            return result;
        }

        public bool IsUnresolved(AccountReferenceData accountReference)
        {
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.isAccountUnresolved", new()
            {
                { "@Now", this.currentTime.GetCurrentUtcTime() },
                { "@Hash", GetAccountReferenceHash(accountReference) }
            });
            // Anything other than exactly one single-column row counts as unresolved. Only a
            // positive count from the database also means unresolved.
            return dataSet.Tables.Count != 1 || dataSet.Tables[0].Rows.Count != 1 || dataSet.Tables[0].Rows[0].ItemArray.Length != 1 || CastValue<int>(dataSet.Tables[0].Rows[0][0]) > 0;
        }

        /// <summary>
        /// One flag per returned row in database order. A row counts as unresolved when its first
        /// column is greater than zero, and the result length follows the rows, not the input.
        /// </summary>
        public bool[] AreUnresolved(AccountReferenceData[] accountReferences)
        {
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.areAccountsUnresolved", new()
            {
                { "@Now", this.currentTime.GetCurrentUtcTime() },
                { "@Hashes", accountReferences.Select(GetAccountReferenceHash).ToArray() }
            });
            return dataSet.Tables[0].Rows.OfType<DataRow>().Select(dataRow => CastValue<int>(dataRow[0]) > 0).ToArray();
        }

        /// <summary>
        /// Names for one read time. Any table count other than one yields an empty array, and a
        /// null name comes through as null.
        /// </summary>
        public string[] GetAccountPropertyNames(DateTime readTime)
        {
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccountPropertyNames", new()
            {
                { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() }
            });
            var result = new List<string>();
            if (dataSet.Tables.Count == 1)
            {
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    result.Add(CastValue<string>(row["_name"]));
                }
            }
            return result.ToArray();
        }

        public int QueryAccounts(DateTime readTime, StorageQueryData storageQuery, Guid queryId)
        {
            // Processor kind 1 is the plain account query. Member queries use 2 and member-of
            // queries use 3. Reference literals are embedded as 0x-prefixed hex of their hash.
            var processor = new MsSqlAccountQueryProcessor(objectSerializer, 1,
                accountReferenceValueConverter: (accountReference) => $"0x{GetAccountReferenceHash(accountReference).ToHexString()}");
            // Direction 1 sorts by name descending. Any other value, or no sorting at all, sorts
            // ascending.
            var directionSql = storageQuery.Sorting?.Direction == 1 ? "A.[_name] DESC" : "A.[_name] ASC";
            // ProcessQuery yields a mode and one WHERE fragment. The mode decides which
            // placeholder receives the fragment.
            var msSqlAccountQueryResult = (MsSqlAccountQueryResult)processor.ProcessQuery(storageQuery.Query);
            int count;
            AccountData[] accounts;
            // Modes 0 to 1 filter accounts, 2 to 3 references, 4 to 5 properties, and 6 to 7
            // property references. Every other slot gets "1 = 0", which matches no row. Without
            // paging, the query starts at index 0 and takes up to int.MaxValue rows.
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccounts", new()
            {
                { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() },
                { "@QueryMode", msSqlAccountQueryResult.Mode },
                { "@FirstIndex", storageQuery.Paging?.StartIndex ?? 0 },
                { "@Count", storageQuery.Paging?.Count ?? int.MaxValue },
                { "@RelationAccountId", 0 },
                { "$$WHERE_ACCOUNTS$$", msSqlAccountQueryResult.Mode <= 1 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_ACCOUNT_REFERENCES$$", msSqlAccountQueryResult.Mode >= 2 && msSqlAccountQueryResult.Mode <= 3 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_ACCOUNT_PROPERTIES$$", msSqlAccountQueryResult.Mode >= 4 && msSqlAccountQueryResult.Mode <= 5 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_ACCOUNT_PROPERTY_REFERENCES$$", msSqlAccountQueryResult.Mode >= 6 && msSqlAccountQueryResult.Mode <= 7 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNTS$$", "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNT_REFERENCES$$", "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNT_PROPERTIES$$", "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNT_PROPERTY_REFERENCES$$", "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNTS$$", "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNT_REFERENCES$$", "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNT_PROPERTIES$$", "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNT_PROPERTY_REFERENCES$$", "1 = 0" },
                { "$$ORDER_BY_ACCOUNTS$$", directionSql },
                { "$$ORDER_BY_ACCOUNT_REFERENCES$$", directionSql },
                { "$$ORDER_BY_ACCOUNT_PROPERTIES$$", directionSql },
                { "$$ORDER_BY_ACCOUNT_PROPERTY_REFERENCES$$", directionSql },
                { "$$ORDER_BY_MEMBER_ACCOUNTS$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBER_ACCOUNT_REFERENCES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBER_ACCOUNT_PROPERTIES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBER_ACCOUNT_PROPERTY_REFERENCES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBEROF_ACCOUNTS$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBEROF_ACCOUNT_REFERENCES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBEROF_ACCOUNT_PROPERTIES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBEROF_ACCOUNT_PROPERTY_REFERENCES$$", "RA.[_name] ASC" }
            }, 6))
            {
                // The procedure returns five data tables plus a sixth that holds the total count.
                // Any other shape is treated as zero results.
                if (dataSet.Tables.Count != 6)
                {
                    return 0;
                }
                // The total comes from table 5, while getAccounts reads only tables 0 to 4. The
                // count can therefore exceed the number of accounts on this page.
                count = (int)dataSet.Tables[5].Rows[0][0];
                accounts = this.getAccounts(dataSet);
            }
            // Results are sent in pages of 100. The return value comes from the sender.
            return this.ServiceManager.SendPagedStorageQueryResults<AccountData>(queryId, accounts, count, 100);
        }

        public int QueryMemberAccounts(DateTime readTime, int groupAccountId, StorageQueryData storageQuery, Guid queryId)
        {
            var processor = new MsSqlAccountQueryProcessor(objectSerializer, 2,
                accountReferenceValueConverter: (accountReference) => $"0x{GetAccountReferenceHash(accountReference).ToHexString()}");
            var directionSql = storageQuery.Sorting?.Direction == 1 ? "RA.[_name] DESC" : "RA.[_name] ASC";
            var msSqlAccountQueryResult = (MsSqlAccountQueryResult)processor.ProcessQuery(storageQuery.Query);
            int count;
            AccountData[] accounts;
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccounts", new()
            {
                { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() },
                { "@QueryMode", msSqlAccountQueryResult.Mode | 8 },
                { "@FirstIndex", storageQuery.Paging?.StartIndex ?? 0 },
                { "@Count", storageQuery.Paging?.Count ?? int.MaxValue },
                { "@RelationAccountId", groupAccountId },
                { "$$WHERE_ACCOUNTS$$", "1 = 0" },
                { "$$WHERE_ACCOUNT_REFERENCES$$", "1 = 0" },
                { "$$WHERE_ACCOUNT_PROPERTIES$$", "1 = 0" },
                { "$$WHERE_ACCOUNT_PROPERTY_REFERENCES$$", "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNTS$$", (msSqlAccountQueryResult.Mode & ~8) <= 1 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNT_REFERENCES$$", (msSqlAccountQueryResult.Mode & ~8) >= 2 && (msSqlAccountQueryResult.Mode & ~8) <= 3 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNT_PROPERTIES$$", (msSqlAccountQueryResult.Mode & ~8) >= 4 && (msSqlAccountQueryResult.Mode & ~8) <= 5 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNT_PROPERTY_REFERENCES$$", (msSqlAccountQueryResult.Mode & ~8) >= 6 && (msSqlAccountQueryResult.Mode & ~8) <= 7 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNTS$$", "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNT_REFERENCES$$", "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNT_PROPERTIES$$", "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNT_PROPERTY_REFERENCES$$", "1 = 0" },
                { "$$ORDER_BY_ACCOUNTS$$", "A.[_name] ASC" },
                { "$$ORDER_BY_ACCOUNT_REFERENCES$$", "A.[_name] ASC" },
                { "$$ORDER_BY_ACCOUNT_PROPERTIES$$", "A.[_name] ASC" },
                { "$$ORDER_BY_ACCOUNT_PROPERTY_REFERENCES$$", "A.[_name] ASC" },
                { "$$ORDER_BY_MEMBER_ACCOUNTS$$", directionSql },
                { "$$ORDER_BY_MEMBER_ACCOUNT_REFERENCES$$", directionSql },
                { "$$ORDER_BY_MEMBER_ACCOUNT_PROPERTIES$$", directionSql },
                { "$$ORDER_BY_MEMBER_ACCOUNT_PROPERTY_REFERENCES$$", directionSql },
                { "$$ORDER_BY_MEMBEROF_ACCOUNTS$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBEROF_ACCOUNT_REFERENCES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBEROF_ACCOUNT_PROPERTIES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBEROF_ACCOUNT_PROPERTY_REFERENCES$$", "RA.[_name] ASC" }
            }, 6))
            {
                // Same shape check as QueryAccounts: anything other than six tables returns 0, and
                // nothing is sent.
                if (dataSet.Tables.Count != 6)
                {
                    return 0;
                }
                count = (int)dataSet.Tables[5].Rows[0][0];
                accounts = this.getAccounts(dataSet);
            }
            return this.ServiceManager.SendPagedStorageQueryResults<AccountData>(queryId, accounts, count, 100);
        }

        /// <summary>
        /// Returns the groups that one member account belongs to, using bit 16 and the member-of
        /// slots. Apart from that it follows QueryMemberAccounts.
        /// </summary>
        public int QueryMemberOfAccounts(DateTime readTime, int memberAccountId, StorageQueryData storageQuery, Guid queryId)
        {
            var processor = new MsSqlAccountQueryProcessor(objectSerializer, 3,
                accountReferenceValueConverter: (accountReference) => $"0x{GetAccountReferenceHash(accountReference).ToHexString()}");
            var directionSql = storageQuery.Sorting?.Direction == 1 ? "RA.[_name] DESC" : "RA.[_name] ASC";
            var msSqlAccountQueryResult = (MsSqlAccountQueryResult)processor.ProcessQuery(storageQuery.Query);
            int count;
            AccountData[] accounts;
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccounts", new()
            {
                { "@ReadTimeTicks", readTime.Ticks.ToSqlDateTimeTicks() },
                { "@QueryMode", msSqlAccountQueryResult.Mode | 16 },
                { "@FirstIndex", storageQuery.Paging?.StartIndex ?? 0 },
                { "@Count", storageQuery.Paging?.Count ?? int.MaxValue },
                { "@RelationAccountId", memberAccountId },
                { "$$WHERE_ACCOUNTS$$", "1 = 0" },
                { "$$WHERE_ACCOUNT_REFERENCES$$", "1 = 0" },
                { "$$WHERE_ACCOUNT_PROPERTIES$$", "1 = 0" },
                { "$$WHERE_ACCOUNT_PROPERTY_REFERENCES$$", "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNTS$$", "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNT_REFERENCES$$", "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNT_PROPERTIES$$", "1 = 0" },
                { "$$WHERE_MEMBER_ACCOUNT_PROPERTY_REFERENCES$$", "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNTS$$", (msSqlAccountQueryResult.Mode & ~16) <= 1 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNT_REFERENCES$$", (msSqlAccountQueryResult.Mode & ~16) >= 2 && (msSqlAccountQueryResult.Mode & ~16) <= 3 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNT_PROPERTIES$$", (msSqlAccountQueryResult.Mode & ~16) >= 4 && (msSqlAccountQueryResult.Mode & ~16) <= 5 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$WHERE_MEMBEROF_ACCOUNT_PROPERTY_REFERENCES$$", (msSqlAccountQueryResult.Mode & ~16) >= 6 && (msSqlAccountQueryResult.Mode & ~16) <= 7 ? msSqlAccountQueryResult.Where : "1 = 0" },
                { "$$ORDER_BY_ACCOUNTS$$", "A.[_name] ASC" },
                { "$$ORDER_BY_ACCOUNT_REFERENCES$$", "A.[_name] ASC" },
                { "$$ORDER_BY_ACCOUNT_PROPERTIES$$", "A.[_name] ASC" },
                { "$$ORDER_BY_ACCOUNT_PROPERTY_REFERENCES$$", "A.[_name] ASC" },
                { "$$ORDER_BY_MEMBER_ACCOUNTS$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBER_ACCOUNT_REFERENCES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBER_ACCOUNT_PROPERTIES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBER_ACCOUNT_PROPERTY_REFERENCES$$", "RA.[_name] ASC" },
                { "$$ORDER_BY_MEMBEROF_ACCOUNTS$$", directionSql },
                { "$$ORDER_BY_MEMBEROF_ACCOUNT_REFERENCES$$", directionSql },
                { "$$ORDER_BY_MEMBEROF_ACCOUNT_PROPERTIES$$", directionSql },
                { "$$ORDER_BY_MEMBEROF_ACCOUNT_PROPERTY_REFERENCES$$", directionSql }
            }, 6))
            {
                if (dataSet.Tables.Count != 6)
                {
                    return 0;
                }
                // The count is unboxed from the first cell of table 5, which therefore must hold a
                // 32-bit integer.
                count = (int)dataSet.Tables[5].Rows[0][0];
                accounts = this.getAccounts(dataSet);
            }
            return this.ServiceManager.SendPagedStorageQueryResults<AccountData>(queryId, accounts, count, 100);
        }

        /// <summary>
        /// Removed accounts for one scan are streamed in the background under the query id. The
        /// return value only says whether there was anything to send.
        /// </summary>
        public bool QueryRemovedScanAccounts(int scanId, Guid queryId)
        {
            AccountData[] removedAccounts;
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getRemovedScanAccounts", new()
            {
                { "@ScanId", scanId }
            }))
            {
                // The table count is not checked here. getAccounts returns an empty array for
                // fewer than five tables, and then nothing is queued.
                removedAccounts = this.getAccounts(dataSet);
            }
            if (removedAccounts != null && removedAccounts.Length > 0)
            {
                // Sending happens on a low-priority pool thread, so the caller only learns whether
                // any removed accounts exist. Batches of 100 are written, and the final partial
                // batch is flushed after the loop.
                this.threadPool.QueueUserWorkItem(removedAccounts =>
                {
                    // The stream name is the query id as a string, and it is disposed when the
                    // work item ends. Example: 250 removed accounts are written as 100, 100 and
                    // then 50.
                    using var queueSenderStream = new QueueSenderStream<AccountData>(this.ServiceManager, queryId.ToString(), 5);
                    var data = new List<AccountData>();
                    foreach (var removedAccount in removedAccounts)
                    {
                        data.Add(removedAccount);
                        if (data.Count >= 100)
                        {
                            queueSenderStream.Write(data.ToArray());
                            data.Clear();
                        }
                    }
                    if (data.Count > 0)
                    {
                        queueSenderStream.Write(data.ToArray());
                    }
                }, removedAccounts, ThreadPoolService.Priority.Low);
            }
            // Gives the same condition that decided whether a work item was queued, so true means
            // sending has started or is pending, not that it has finished.
            return removedAccounts != null && removedAccounts.Length > 0;
        }

        /// <summary>
        /// Returns the latest read time at or before the given time. If every read time is later,
        /// the earliest one is returned. A zero time is ignored, so the well-known accounts seeded
        /// at time 0 never count. With no read times at all the result is DateTime.MinValue.
        /// </summary>
        public DateTime GetNearestReadTime(DateTime time)
        {
            // Read times equal to DateTime.MinValue are dropped before the search.
            var readTimes = this.GetReadTimes().Where(rt => rt > DateTime.MinValue).ToArray();
            if (readTimes.Length == 0)
            {
                return DateTime.MinValue;
            }
            // Sorting is newest first, so the first match is the nearest earlier time and the last
            // element is the earliest.
            Array.Sort(readTimes, (rt1, rt2) => rt2.CompareTo(rt1));
            // Example: read times 10:00, 12:00 and 14:00 sort to 14, 12, 10. A request for 13:00
            // returns 12:00, and a request for 09:00 falls through to return 10:00.
            if (readTimes.Any(rt => rt <= time))
            {
                return readTimes.FirstOrDefault(rt => rt <= time);
            }
            return readTimes[readTimes.Length - 1].ToSqlDateTime();
        }

        public DateTime[] GetReadTimes()
        {
            // Each row's first column is read as UTC ticks. Every value passes through
            // ToSqlDateTime, so callers compare against values in the same SQL form.
            using var dataSet = this.dataBaseCommandExecution.QueryCommand("technologies.getAccountReadTimes", new());
            var result = new List<DateTime>();
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                result.Add(new DateTime((long)row[0], DateTimeKind.Utc).ToSqlDateTime());
            }
            return [.. result];
        }

        /// <summary>
        /// An empty array runs no commands and sends no notifications.
        /// </summary>
        public void DeleteReadTimes(DateTime[] readTimes)
        {
            // Read times are deleted at most five per command. For example, 12 times give chunks
            // of 5, 5 and 2.
            for (int i = 0; i < readTimes.Length; i += 5)
            {
                var chunk = new DateTime[Math.Min(5, readTimes.Length - i)];
                Array.Copy(readTimes, i, chunk, 0, chunk.Length);                
                // Each read time is passed through ToSqlDateTime before its ticks are sent, so
                // values from GetReadTimes line up with the stored ones.
                this.dataBaseCommandExecution.ExecuteCommand("technologies.deleteAccountReadTimes", new()
                {
                    { "@ReadTimes", chunk.Select(rt => rt.ToSqlDateTime().Ticks).ToArray() }
                });
            }
            // One notification goes out per deleted read time, after all deletions have finished.
            foreach (var readTime in readTimes)
            {
                this.notification.BroadcastNotify("welvanix.cache.accountsChanged", readTime.Ticks.ToSqlDateTimeTicks());
            }
        }
    }
}
