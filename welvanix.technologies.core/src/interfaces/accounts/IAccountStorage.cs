/*
 * Declares a storage feature for accounts, where most members are keyed by a read time or by a
 * scan identifier. Accounts, relations and unresolvable references are written against a read
 * time. Account references are queued per scan and then drained in bounded batches. Lookups map
 * references to account or history identifiers, either one at a time or as arrays.
 */
using System;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.technologies.core.interfaces.accounts
{
    /// <summary>
    /// This service provides access to the account storage data store.
    /// </summary>
    public interface IAccountStorage : IFeature
    {
        int[] AddAccounts(DateTime readTime, welvanix.technologies.core.data.AccountData[] accounts, int[] uniqueAccountReferenceTypes = null);
        /// <summary>
        /// Relations are keyed by long, the same width as history identifiers, while account
        /// identifiers are int.
        /// </summary>
        void SetRelations(DateTime readTime, System.Collections.Generic.Dictionary<long, welvanix.technologies.core.data.AccountHistoryRelationData[]> memberOfRelations);
        void AddUnresolvableAccounts(DateTime readTime, AccountReferenceData[] accountReferences);
        void InheritAccounts(DateTime readTime, int scanId);
        void ClearScanAccountReferences(int scanId);
        void EnqueueScanAccountReferences(int scanId, int siteId, int credentialId, AccountReferenceData[] accountReferences);
        /// <summary>
        /// Dequeue selects only by scan and site, not by credential, and takes a count limit.
        /// </summary>
        welvanix.technologies.core.data.scanner.ScanAccountReferencesData DequeueScanAccountReferences(int scanId, int siteId, int maxAccountReferenceCount);
        void FinalizeReadTime(DateTime readTime);
        welvanix.technologies.core.data.TechnologyClaimData[] GetTechnologyClaims();
        int GetAccountId(AccountReferenceData accountReference);
        long GetAccountHistoryId(DateTime readTime, AccountReferenceData accountReference);
        int[] GetAccountIds(AccountReferenceData[] accountReferences);
        /// <summary>
        /// History lookups also need a read time and return long rather than int.
        /// </summary>
        long[] GetAccountHistoryIds(DateTime readTime, AccountReferenceData[] accountReferences);
        bool IsUnresolved(AccountReferenceData accountReference);
        bool[] AreUnresolved(AccountReferenceData[] accountReferences);
        string[] GetAccountPropertyNames(DateTime readTime);
        int QueryAccounts(DateTime readTime, StorageQueryData storageQuery, Guid queryId);
        int QueryMemberAccounts(DateTime readTime, int groupAccountId, StorageQueryData storageQuery, Guid queryId);
        int QueryMemberOfAccounts(DateTime readTime, int memberAccountId, StorageQueryData storageQuery, Guid queryId);
        bool QueryRemovedScanAccounts(int scanId, Guid queryId);
        DateTime GetNearestReadTime(DateTime time);
        DateTime[] GetReadTimes();
        void DeleteReadTimes(DateTime[] readTimes);
    }
}
