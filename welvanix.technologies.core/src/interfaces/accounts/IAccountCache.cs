/*
 * Feature that maps account references to account ids and, for a read time, to history ids, and
 * returns account data as of a read time, one at a time or in bulk, by id, reference or resource
 * reference id. It also checks whether references are unresolved and can clear the cache in whole
 * or only when oversized.
 */
using System;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.interfaces.accounts
{
    public interface IAccountCache : IFeature
    {
        int GetAccountId(AccountReferenceData accountReference);
        long GetAccountHistoryId(DateTime readTime, AccountReferenceData accountReference);
        int[] GetAccountIds(AccountReferenceData[] accountReferences);
        long[] GetAccountHistoryIds(DateTime readTime, AccountReferenceData[] accountReferences);
        /// <summary>
        /// Every account data lookup and unresolved check takes exactReadTime, defaulting to false;
        /// the id and history id lookups take no such flag.
        /// </summary>
        AccountData GetAccountById(DateTime readTime, int accountId, bool exactReadTime = false);
        AccountData GetAccountByReference(DateTime readTime, AccountReferenceData accountReference, bool exactReadTime = false);
        AccountData[] GetAccountsById(DateTime readTime, int[] accountIds, bool exactReadTime = false);
        AccountData[] GetAccountsByReference(DateTime readTime, AccountReferenceData[] accountReferences, bool exactReadTime = false);
        AccountData[] GetAccountsByResourceReferenceId(DateTime readTime, long[] resourceReferenceIds, bool exactReadTime = false);
        bool IsUnresolved(DateTime readTime, AccountReferenceData accountReference, bool exactReadTime = false);
        bool[] AreUnresolved(DateTime readTime, AccountReferenceData[] accountReferences, bool exactReadTime = false);
        void ClearOversizedCache();
        void Clear();
    }
}
