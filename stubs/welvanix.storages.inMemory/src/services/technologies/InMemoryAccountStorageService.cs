// Stand-in for SQL Server: the account history in memory, in place of 028's MsSqlAccountStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.services.query;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>
    /// Accounts with a state (history entry) per read time. An account is known by its references; the account of a read
    /// time is its newest state at or before it. Relations are stored per history entry as the scanner computed them.
    /// Like the MS-SQL storage it is no feature of its own: 024's AccountStorageService serves it under the RPC names.
    /// </summary>
    public sealed class InMemoryAccountStorageService : InMemoryStorageService, IAccountStorage
    {
        private readonly Dictionary<string, int> accountIds = new Dictionary<string, int>();
        private readonly HashSet<int> unresolvedAccountIds = new HashSet<int>();
        private readonly List<AccountData> histories = new List<AccountData>();
        private readonly Dictionary<long, AccountHistoryRelationData[]> memberOfRelations = new Dictionary<long, AccountHistoryRelationData[]>();
        private readonly SortedSet<DateTime> readTimes = new SortedSet<DateTime>();
        private readonly Dictionary<(int, int), List<(int CredentialId, AccountReferenceData Reference)>> queues = new Dictionary<(int, int), List<(int, AccountReferenceData)>>();

        [InjectedService(RunLevel.Load)] private IClaimCache claimCache;

        protected override string[] ServiceNames { get; } = new string[0];

        public override IEnumerable<Type> GetImplementedFeatures() => Type.EmptyTypes;

        /// <summary>Returns the account ids of the accounts that brought a reference not given before in the same call.</summary>
        public int[] AddAccounts(DateTime readTime, AccountData[] accounts, int[] uniqueAccountReferenceTypes = null)
        {
            var batch = new HashSet<string>();
            var result = new List<int>();
            lock (access)
                foreach (var account in accounts)
                {
                    var references = account.AccountReferences.Where(reference => batch.Add(reference.GetKey())).ToArray();
                    if (references.Length == 0)
                        continue;
                    var id = references.Where(reference => (uniqueAccountReferenceTypes ?? AccountReferenceTypes.AllAccountReferenceTypes).Contains(reference.Type))
                        .Select(reference => accountIds.TryGetValue(reference.GetKey(), out var known) ? known : 0).FirstOrDefault(known => known > 0);
                    var stored = Copy(account);
                    stored.Id = id > 0 ? id : (int)NextId("technologies.accounts");
                    stored.ReadTime = readTime;
                    stored.AccountReferences = (latest(stored.Id, DateTime.MaxValue)?.AccountReferences ?? new AccountReferenceData[0]).Concat(references).GroupBy(reference => reference.GetKey()).Select(group => group.First()).ToArray();
                    foreach (var reference in references)
                        accountIds[reference.GetKey()] = stored.Id;
                    unresolvedAccountIds.Remove(stored.Id);
                    store(stored);
                    result.Add(stored.Id);
                }
            return result.ToArray();
        }

        public void SetRelations(DateTime readTime, Dictionary<long, AccountHistoryRelationData[]> memberOfRelations)
        {
            lock (access)
                foreach (var relations in memberOfRelations)
                    this.memberOfRelations[relations.Key] = relations.Value;
        }

        /// <summary>Placeholder accounts, deleted at the read time, for references known to nobody.</summary>
        public void AddUnresolvableAccounts(DateTime readTime, AccountReferenceData[] accountReferences)
        {
            if (!(accountReferences?.Length > 0))
                return;
            lock (access)
                foreach (var reference in accountReferences.Where(reference => !string.IsNullOrEmpty(reference?.Id) && !accountIds.ContainsKey(reference.GetKey())))
                {
                    var id = (int)NextId("technologies.accounts");
                    accountIds[reference.GetKey()] = id;
                    unresolvedAccountIds.Add(id);
                    store(new AccountData { Id = id, ReadTime = readTime, WhenDeleted = readTime, AccountReferences = new[] { reference } });
                }
            notification.BroadcastNotify("welvanix.cache.accountsChanged", readTime.Ticks);
        }

        /// <summary>Gives the read time a state of every account that has none there yet, taken from its newest earlier state.</summary>
        public void InheritAccounts(DateTime readTime, int scanId)
        {
            lock (access)
                foreach (var account in histories.Where(history => history.ReadTime < readTime).Select(history => history.Id).Distinct().ToArray()
                             .Where(id => latest(id, readTime).ReadTime < readTime).Select(id => Copy(latest(id, readTime))))
                {
                    account.ReadTime = readTime;
                    store(account);
                }
        }

        public void ClearScanAccountReferences(int scanId)
        {
            lock (access)
                foreach (var key in queues.Keys.Where(key => key.Item1 == scanId).ToArray())
                    queues.Remove(key);
        }

        public void EnqueueScanAccountReferences(int scanId, int siteId, int credentialId, AccountReferenceData[] accountReferences)
        {
            lock (access)
            {
                if (!queues.TryGetValue((scanId, siteId), out var queue))
                    queues[(scanId, siteId)] = queue = new List<(int, AccountReferenceData)>();
                queue.AddRange(accountReferences.Select(reference => (credentialId, reference)));
            }
        }

        /// <summary>The next references of one credential; none left clears the queue.</summary>
        public ScanAccountReferencesData DequeueScanAccountReferences(int scanId, int siteId, int maxAccountReferenceCount)
        {
            lock (access)
            {
                if (!queues.TryGetValue((scanId, siteId), out var queue) || queue.Count == 0)
                {
                    queues.Remove((scanId, siteId));
                    return new ScanAccountReferencesData { AccountReferences = new AccountReferenceData[0] };
                }
                var credentialId = queue[0].CredentialId;
                var dequeued = queue.Where(entry => entry.CredentialId == credentialId).Take(maxAccountReferenceCount).ToArray();
                queue.RemoveAll(entry => dequeued.Contains(entry));
                return new ScanAccountReferencesData { CredentialId = credentialId, AccountReferences = dequeued.Select(entry => entry.Reference).ToArray() };
            }
        }

        public void FinalizeReadTime(DateTime readTime)
        {
            lock (access)
                readTimes.Add(readTime);
            notification.BroadcastNotify("welvanix.cache.accountsChanged", readTime.Ticks);
        }

        public TechnologyClaimData[] GetTechnologyClaims()
        {
            (int TechnologyId, int ClaimId)[] claims;
            lock (access)
                claims = histories.Where(account => account.ClaimId > 0).Select(account => (account.TechnologyId, account.ClaimId)).Distinct().ToArray();
            return claims.Select(claim => new TechnologyClaimData
            {
                TechnologyId = claim.TechnologyId, ClaimId = claim.ClaimId,
                ClaimShortName = claimCache.GetClaim(claim.ClaimId)?.GetClaimName(ClaimDataExtension.ShortestName),
                ClaimFullQualifiedDomainName = claimCache.GetClaim(claim.ClaimId)?.GetClaimName(ClaimDataExtension.LongestName)
            }).ToArray();
        }

        public int GetAccountId(AccountReferenceData accountReference)
        {
            lock (access)
                return accountIds.TryGetValue(accountReference.GetKey(), out var id) ? id : -1;
        }

        public long GetAccountHistoryId(DateTime readTime, AccountReferenceData accountReference)
        {
            lock (access)
                return accountIds.TryGetValue(accountReference.GetKey(), out var id) ? latest(id, readTime)?.HistoryId ?? -1L : -1L;
        }

        /// <summary>The ids of the known references only, as the MS-SQL storage returns them.</summary>
        public int[] GetAccountIds(AccountReferenceData[] accountReferences) => accountReferences.Select(GetAccountId).Where(id => id > 0).ToArray();

        public long[] GetAccountHistoryIds(DateTime readTime, AccountReferenceData[] accountReferences) =>
            accountReferences?.Length == 1 ? new[] { GetAccountHistoryId(readTime, accountReferences[0]) }
                : (accountReferences ?? new AccountReferenceData[0]).Select(reference => GetAccountHistoryId(readTime, reference)).Where(id => id > 0).ToArray();

        /// <summary>True for a reference known only as unresolvable.</summary>
        public bool IsUnresolved(AccountReferenceData accountReference)
        {
            lock (access)
                return accountIds.TryGetValue(accountReference.GetKey(), out var id) && unresolvedAccountIds.Contains(id);
        }

        public bool[] AreUnresolved(AccountReferenceData[] accountReferences) => accountReferences.Select(IsUnresolved).ToArray();

        public string[] GetAccountPropertyNames(DateTime readTime) => accountsAt(readTime).SelectMany(account => account.Properties.Select(property => property.Name)).Distinct().ToArray();

        public int QueryAccounts(DateTime readTime, StorageQueryData storageQuery, Guid queryId) =>
            send(queryId, storageQuery, accountsAt(readTime).Where(account => InMemoryQuery.Matches(new InMemoryAccountQueryProcessor(objectSerializer, 1, null, account), storageQuery.Query)));

        public int QueryMemberAccounts(DateTime readTime, int groupAccountId, StorageQueryData storageQuery, Guid queryId) =>
            send(queryId, storageQuery, related(readTime, groupAccountId, account => account.MemberOfRelations, 2, storageQuery.Query));

        public int QueryMemberOfAccounts(DateTime readTime, int memberAccountId, StorageQueryData storageQuery, Guid queryId) =>
            send(queryId, storageQuery, related(readTime, memberAccountId, account => account.MemberRelations, 3, storageQuery.Query));

        /// <summary>The newest states of the scan's accounts that are deleted.</summary>
        public bool QueryRemovedScanAccounts(int scanId, Guid queryId) =>
            ServiceManager.SendStorageQueryResults(queryId, accountsAt(DateTime.MaxValue).Where(account => account.ScanId == scanId && account.WhenDeleted < AccountData.AccountNotDeletedTime).ToArray());

        /// <summary>The newest read time at or before the time, else the earliest; read time zero (the well-known accounts) does not count.</summary>
        public DateTime GetNearestReadTime(DateTime time)
        {
            var times = GetReadTimes().Where(readTime => readTime > DateTime.MinValue).ToArray();
            return times.Length == 0 ? DateTime.MinValue : times.Where(readTime => readTime <= time).DefaultIfEmpty(times.Min()).Max();
        }

        public DateTime[] GetReadTimes()
        {
            lock (access)
                return readTimes.ToArray();
        }

        public void DeleteReadTimes(DateTime[] readTimes)
        {
            lock (access)
                foreach (var readTime in readTimes)
                {
                    this.readTimes.Remove(readTime);
                    foreach (var history in histories.Where(history => history.ReadTime == readTime).ToArray())
                    {
                        histories.Remove(history);
                        memberOfRelations.Remove(history.HistoryId);
                    }
                }
            foreach (var readTime in readTimes)
                notification.BroadcastNotify("welvanix.cache.accountsChanged", readTime.Ticks);
        }

        /// <summary>The global well-known SIDs are accounts from read time zero on, as the MS-SQL storage registers them.</summary>
        protected override void Activate()
        {
            base.Activate();
            AddAccounts(new DateTime(0, DateTimeKind.Utc), WellKnownAccountReferences.WellKnownSids.Where(sid => sid.IsGlobal)
                .Select(sid => new AccountData { AccountReferences = new[] { sid.Pattern.ToAccountReference(AccountReferenceTypes.SidType) }, IsActive = true, WellKnownName = sid.Name }).ToArray(), new[] { AccountReferenceTypes.SidType });
        }

        private void store(AccountData account)
        {
            var replaced = histories.FirstOrDefault(history => history.Id == account.Id && history.ReadTime == account.ReadTime);
            account.HistoryId = replaced?.HistoryId ?? NextId("technologies.accountHistories");
            histories.Remove(replaced);
            histories.Add(account);
        }

        private AccountData latest(int accountId, DateTime readTime) =>
            histories.Where(history => history.Id == accountId && history.ReadTime <= readTime).OrderByDescending(history => history.ReadTime).FirstOrDefault();

        /// <summary>The state of each account at the read time, with its relations (for the accessible resources of an account).</summary>
        internal AccountData[] AccountsAt(DateTime readTime) => accountsAt(readTime);

        /// <summary>The state of each account at the read time, with its relations.</summary>
        private AccountData[] accountsAt(DateTime readTime)
        {
            lock (access)
            {
                var states = histories.Where(history => history.ReadTime <= readTime).GroupBy(history => history.Id).Select(group => group.OrderByDescending(history => history.ReadTime).First()).ToArray();
                var accountIdsByHistory = histories.ToDictionary(history => history.HistoryId, history => history.Id);
                var members = states.SelectMany(member => (memberOfRelations.TryGetValue(member.HistoryId, out var relations) ? relations : new AccountHistoryRelationData[0])
                    .Where(relation => accountIdsByHistory.ContainsKey(relation.RelatedAccountHistoryId)).Select(relation => (Member: member.Id, Group: accountIdsByHistory[relation.RelatedAccountHistoryId], relation))).ToArray();
                return states.Select(state =>
                {
                    var account = Copy(state);
                    account.MemberOfRelations = members.Where(entry => entry.Member == account.Id).Select(entry => relation(entry.Group, entry.relation)).ToArray();
                    account.MemberRelations = members.Where(entry => entry.Group == account.Id).Select(entry => relation(entry.Member, entry.relation)).ToArray();
                    return account;
                }).ToArray();
            }
        }

        private static AccountRelationData relation(int relatedAccountId, AccountHistoryRelationData relation) =>
            new AccountRelationData { RelatedAccountId = relatedAccountId, IsDirect = relation.IsDirect, IndirectCount = relation.IndirectCount, Level = relation.Level };

        /// <summary>The accounts related to the given one, each matched with its relation.</summary>
        private IEnumerable<AccountData> related(DateTime readTime, int accountId, Func<AccountData, AccountRelationData[]> relationsOf, int mode, QueryData query) =>
            accountsAt(readTime).Select(account => (account, relation: relationsOf(account).FirstOrDefault(relation => relation.RelatedAccountId == accountId)))
                .Where(entry => entry.relation != null && InMemoryQuery.Matches(new InMemoryAccountQueryProcessor(objectSerializer, mode, entry.relation, entry.account), query)).Select(entry => entry.account);

        /// <summary>Sends the page asked for, ordered by name, and returns the number of all matches (negative when the page is empty).</summary>
        private int send(Guid queryId, StorageQueryData storageQuery, IEnumerable<AccountData> matches)
        {
            var all = InMemoryQuery.Sort(matches, account => account.Name, storageQuery.Sorting).ToArray();
            return ServiceManager.SendPagedStorageQueryResults(queryId, InMemoryQuery.Page(all, storageQuery.Paging), all.Length, 100);
        }
    }
}
