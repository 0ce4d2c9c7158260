/*
 * Exposes an account storage backend as a service and RPC feature, and forwards every
 * IAccountStorage call unchanged to the implementation given to the constructor. No member
 * validates, caches or transforms arguments or results, so each call's behaviour, return value and
 * exceptions are those of the wrapped backend. During Load the service registers itself under two
 * RPC feature names. It does this through an injected registration service, which it reads only
 * after the base Load has run.
 */
using System;
using System.Collections.Generic;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;

namespace welvanix.technologies.core.services.accounts
{
    /// <summary>
    /// Implements IFeature so that the instance itself can be returned by the RPC feature factories
    /// registered in Load.
    /// </summary>
    public sealed class AccountStorageService : Service, IAccountStorage, IFeature
    {
        /// <summary>
        /// Receives every forwarded call; it is not null-checked here, so a null backend surfaces
        /// only as a NullReferenceException on the first forwarded call.
        /// </summary>
        private readonly IAccountStorage storageImplementation;

        /// <summary>
        /// Not used by the service itself; it is passed unchanged as the last argument of both
        /// RegisterRpcFeature calls.
        /// </summary>
        private readonly bool isGlobalSingleton;

        /// <summary>
        /// Filled by the framework's injection for RunLevel.Load; Load dereferences it, so it has
        /// to be set before Load runs.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IRpcFeatureRegistration rpcFeatureRegistration;

        public AccountStorageService(IAccountStorage storageImplementation, bool isGlobalSingleton)
        {
            this.storageImplementation = storageImplementation;
            this.isGlobalSingleton = isGlobalSingleton;
        }

        protected override void Load()
        {
            // The base Load runs first, so the Service base finishes its own load steps before
            // this instance is published over RPC.
            base.Load();

            // Both feature names use a factory returning this same instance, so callers of either
            // name share one wrapper and one backend.
            rpcFeatureRegistration.RegisterRpcFeature("welvanix.analyzer.accountCacheStorage",
                                                      () => this,
                                                      true,
                                                      isGlobalSingleton);
            rpcFeatureRegistration.RegisterRpcFeature("welvanix.analyzer.accountWriteStorage",
                                                      () => this,
                                                      true,
                                                      isGlobalSingleton);
        }

        /// <summary>
        /// Like every member below, this passes its arguments straight through and returns whatever
        /// the backend returns or throws.
        /// </summary>
        public void InheritAccounts(DateTime readTime, int scanId)
        {
            storageImplementation.InheritAccounts(readTime, scanId);
        }

        public void ClearScanAccountReferences(int scanId)
        {
            storageImplementation.ClearScanAccountReferences(scanId);
        }

        /// <summary>
        /// The array reference goes to the backend as is, so it sees the caller's array rather than
        /// a copy.
        /// </summary>
        public void EnqueueScanAccountReferences(int scanId,
                                                 int siteId,
                                                 int credentialId,
                                                 AccountReferenceData[] accountReferences)
        {
            storageImplementation.EnqueueScanAccountReferences(scanId, siteId, credentialId, accountReferences);
        }

        public ScanAccountReferencesData DequeueScanAccountReferences(int scanId, int siteId, int maxAccountReferenceCount)
        {
            return storageImplementation.DequeueScanAccountReferences(scanId, siteId, maxAccountReferenceCount);
        }

        public void FinalizeReadTime(DateTime readTime)
        {
            storageImplementation.FinalizeReadTime(readTime);
        }

        public TechnologyClaimData[] GetTechnologyClaims()
        {
            return storageImplementation.GetTechnologyClaims();
        }

        public int GetAccountId(AccountReferenceData accountReference)
        {
            return storageImplementation.GetAccountId(accountReference);
        }

        public long GetAccountHistoryId(DateTime readTime,
                                        AccountReferenceData accountReference)
        {
            return storageImplementation.GetAccountHistoryId(readTime, accountReference);
        }

        public int[] GetAccountIds(AccountReferenceData[] accountReferences)
        {
            return storageImplementation.GetAccountIds(accountReferences);
        }

        public long[] GetAccountHistoryIds(DateTime readTime,
                                           AccountReferenceData[] accountReferences)
        {
            return storageImplementation.GetAccountHistoryIds(readTime, accountReferences);
        }

        public bool IsUnresolved(AccountReferenceData accountReference)
        {
            return storageImplementation.IsUnresolved(accountReference);
        }

        public bool[] AreUnresolved(AccountReferenceData[] accountReferences)
        {
            return storageImplementation.AreUnresolved(accountReferences);
        }

        public string[] GetAccountPropertyNames(DateTime readTime)
        {
            return storageImplementation.GetAccountPropertyNames(readTime);
        }

        public int QueryAccounts(DateTime readTime, StorageQueryData storageQuery, Guid queryId)
        {
            return storageImplementation.QueryAccounts(readTime, storageQuery, queryId);
        }

        public int QueryMemberAccounts(DateTime readTime, int groupAccountId, StorageQueryData storageQuery, Guid queryId)
        {
            return storageImplementation.QueryMemberAccounts(readTime, groupAccountId, storageQuery, queryId);
        }

        public int QueryMemberOfAccounts(DateTime readTime, int memberAccountId, StorageQueryData storageQuery, Guid queryId)
        {
            return storageImplementation.QueryMemberOfAccounts(readTime, memberAccountId, storageQuery, queryId);
        }

        public bool QueryRemovedScanAccounts(int scanId, Guid queryId)
        {
            return storageImplementation.QueryRemovedScanAccounts(scanId, queryId);
        }

        public DateTime GetNearestReadTime(DateTime time)
        {
            return storageImplementation.GetNearestReadTime(time);
        }

        public DateTime[] GetReadTimes()
        {
            return storageImplementation.GetReadTimes();
        }

        public void DeleteReadTimes(DateTime[] readTimes)
        {
            storageImplementation.DeleteReadTimes(readTimes);
        }

        /// <summary>
        /// The returned id array is the backend's own result, passed back without inspection.
        /// </summary>
        public int[] AddAccounts(DateTime readTime, AccountData[] accounts, int[] uniqueAccountReferenceTypes)
        {
            return storageImplementation.AddAccounts(readTime, accounts, uniqueAccountReferenceTypes);
        }

        /// <summary>
        /// The dictionary of relations keyed by history id is handed over by reference; changes the
        /// backend makes to it are visible to the caller.
        /// </summary>
        public void SetRelations(DateTime readTime, Dictionary<long, AccountHistoryRelationData[]> memberOfRelations)
        {
            storageImplementation.SetRelations(readTime, memberOfRelations);
        }

        public void AddUnresolvableAccounts(DateTime readTime, AccountReferenceData[] accountReferences)
        {
            storageImplementation.AddUnresolvableAccounts(readTime, accountReferences);
        }
    }
}
