/*
 * Caches account lookups made through the account storage service: maps from reference to id,
 * history ids, account records by id or by reference, and unresolved flags. Each public lookup
 * first takes a slot of a counting semaphore that limits how many callers run at once. It then
 * reads its map and asks storage only for keys the map lacks. The history-id, account,
 * reference-account and unresolved maps each belong to one read time; all but the history-id map
 * also belong to one exactReadTime flag. A call with different values clears that map first, so
 * only the latest read time is served. A notification handler registered in Register empties those
 * four maps, and Exit unregisters it.
 */
using System; 
using System.Collections.Concurrent; 
using System.Collections.Generic; 
using System.Linq; 
using System.Threading; 
using welvanix.core.framework.attributes; 
using welvanix.core.framework.constants.services; 
using welvanix.core.framework.data.query; 
using welvanix.core.framework.data.security; 
using welvanix.core.framework.extensions; 
using welvanix.core.framework.interfaces.communication; 
using welvanix.core.framework.interfaces.serialization; 
using welvanix.core.framework.services; 
using welvanix.technologies.core.data; 
using welvanix.technologies.core.interfaces.accounts; 

namespace welvanix.technologies.core.services.accounts; 

public sealed class AccountCacheService : Service, IAccountCache 
{ 
	/// <summary>
	/// Counting semaphore that limits concurrent callers; the per-map locks below also serialize
	/// calls that touch the same map tied to a read time.
	/// </summary>
	private readonly Semaphore instanceAccess; 
	
	/// <summary>
	/// Resolved at the Register run level because Register subscribes through it; accountStorage is
	/// first needed later, at Startup.
	/// </summary>
	[InjectedService(RunLevel.Register)]
	private INotification notification; 
	
	[InjectedService(RunLevel.Startup)]
	private IAccountStorage accountStorage; 
	
	/// <summary>
	/// Maps a reference key to an account id. It is not tied to a read time and the notification
	/// handler does not empty it; within this class only ClearOversizedCache shrinks it.
	/// </summary>
	private readonly ConcurrentDictionary<string, int> accountReferenceIds = new(); 

	/// <summary>
	/// Read time the history-id map currently belongs to; MinValue until the first history-id call
	/// sets it.
	/// </summary>
	private DateTime lastAccountReferenceHistoryIdReadTime = DateTime.MinValue; 
	private readonly ConcurrentDictionary<string, long> accountReferenceHistoryIds = new(); 

	/// <summary>
	/// Read time and exactReadTime flag the accounts map was filled for. A caller's values must
	/// match both or the map is cleared, and the two groups below follow the same pattern.
	/// </summary>
	private DateTime lastAccountReadTime = DateTime.MinValue; 
	private bool lastAccountExactReadTime; 
	private readonly ConcurrentDictionary<int, AccountData> accounts = new(); 

	private DateTime lastReferenceAccountReadTime = DateTime.MinValue; 
	private bool lastReferenceAccountExactReadTime; 
	private readonly ConcurrentDictionary<string, AccountData> referenceAccounts = new(); 

	private DateTime lastUnresolvableAccountReadTime = DateTime.MinValue; 
	private bool lastUnresolvableAccountExactReadTime; 
	private readonly ConcurrentDictionary<string, bool> unresolvableAccountReferences = new(); 
	
	private long clearCacheNotifyHandlerId; 

	public AccountCacheService() 
	{ 
		// Slot count is twice the core count, capped at four: 1 core gives 2 slots, and 2 or more
		// cores give 4.
		var numberOfThreads = Math.Min(2 * Environment.ProcessorCount, 4); 
		this.instanceAccess = new Semaphore(initialCount: numberOfThreads, maximumCount: numberOfThreads); 
	} 

	public int GetAccountId(AccountReferenceData accountReference) 
	{ 
		try 
		{ 
			// Each public lookup takes one slot and returns it in finally.
			this.instanceAccess.WaitOne(); 
			// Under contention GetOrAdd may run the storage call more than once, but only one
			// result is kept for the key.
			return this.accountReferenceIds.GetOrAdd(accountReference.GetKey(), _ => this.accountStorage.GetAccountId(accountReference)); 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 

	public long GetAccountHistoryId(DateTime readTime, AccountReferenceData accountReference) 
	{ 
		try 
		{ 
			this.instanceAccess.WaitOne(); 

			// The lock keeps the read-time check, the clear and the lookup together, so another
			// thread that switches the read time cannot empty the map between them.
			lock (this.accountReferenceHistoryIds) 
			{ 
				// A new read time drops every history id cached for the old one; calls at T1, T1,
				// T2 go to storage, reuse the cached value, then clear the map and go to storage
				// again.
				if (readTime != this.lastAccountReferenceHistoryIdReadTime) 
				{ 
					this.accountReferenceHistoryIds.Clear(); 
					this.lastAccountReferenceHistoryIdReadTime = readTime; 
				} 

				return this.accountReferenceHistoryIds.GetOrAdd(accountReference.GetKey(), _ => this.accountStorage.GetAccountHistoryId(readTime, accountReference)); 
			} 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 

	public int[] GetAccountIds(AccountReferenceData[] accountReferences) 
	{ 
		try 
		{ 
			this.instanceAccess.WaitOne(); 

			// Batch form of GetAccountId: collects references whose key is absent, fetches their
			// ids in one storage call, stores them by position, then answers in input order.
			// Storage must return one id per reference passed, in the same order, since results
			// are matched by index.
			var missingAccountReferences = accountReferences.Select(ar => new KeyValuePair<AccountReferenceData, string>(ar, ar.GetKey())) 
			                                                .Where(kvp => !this.accountReferenceIds.ContainsKey(kvp.Value)) 
			                                                .Select(kvp => kvp.Key).ToArray(); 

			if (missingAccountReferences.Length > 0) 
			{ 
				var accountIds = this.accountStorage.GetAccountIds(missingAccountReferences); 

				for (var i = 0; i < missingAccountReferences.Length; i++) 
				{ 
					this.accountReferenceIds[missingAccountReferences[i].GetKey()] = accountIds[i]; 
				} 
			} 

			return accountReferences.Select(ar => this.accountReferenceIds[ar.GetKey()]).ToArray(); 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 

	public long[] GetAccountHistoryIds(DateTime readTime, AccountReferenceData[] accountReferences) 
	{ 
		// Null or empty input returns an empty array without taking a slot. A single reference
		// goes to GetAccountHistoryId, which takes its own slot, so this returns before the
		// WaitOne below.
		if (accountReferences == null || accountReferences.Length == 0) return Array.Empty<long>(); 
		if (accountReferences.Length == 1) return new[] { this.GetAccountHistoryId(readTime, accountReferences[0]) }; 
		 
		try 
		{ 
			this.instanceAccess.WaitOne(); 
			
			lock (this.accountReferenceHistoryIds) 
			{ 
				if (readTime != this.lastAccountReferenceHistoryIdReadTime) 
				{ 
					this.accountReferenceHistoryIds.Clear(); 
					this.lastAccountReferenceHistoryIdReadTime = readTime; 
				} 

				var missingAccountReferences = accountReferences.Select(ar => new KeyValuePair<AccountReferenceData, string>(ar, ar.GetKey())) 
				                                                .Where(kvp => !this.accountReferenceHistoryIds.ContainsKey(kvp.Value)) 
				                                                .Select(kvp => kvp.Key).ToArray(); 

				if (missingAccountReferences.Length > 0) 
				{ 
					var accountHistoryIds = this.accountStorage.GetAccountHistoryIds(readTime, missingAccountReferences); 

					// Ids are paired with references by index, so the batch result is used only
					// when its length matches; if 5 are asked and 3 come back, 2 are logged
					// missing and all 5 are refetched one by one.
					if (missingAccountReferences.Length == accountHistoryIds.Length) 
					{ 
						for (var i = 0; i < missingAccountReferences.Length; i++) 
						{ 
							this.accountReferenceHistoryIds[missingAccountReferences[i].GetKey()] = accountHistoryIds[i]; 
						} 
					} 
					else 
					{ 
						const string message = "{0} account history id(s) missing. Retry single calls for {1} account reference(s):{2}  - {3}"; 
						this.LogWarning(string.Format(message, missingAccountReferences.Length - accountHistoryIds.Length, missingAccountReferences.Length, Environment.NewLine, 
						                              string.Join(Environment.NewLine + "  - ", accountReferences.Select(ar => ar.Id)))); 
						
						// Each missing reference is fetched singly and cached, so the final lookup
						// finds a value for every key.
						foreach (var ar in missingAccountReferences) 
						{ 
							this.accountReferenceHistoryIds[ar.GetKey()] = this.accountStorage.GetAccountHistoryId(readTime, ar); 
						} 
					} 
				} 

				return accountReferences.Select(ar => this.accountReferenceHistoryIds[ar.GetKey()]).ToArray(); 
			} 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 

	public AccountData GetAccountById(DateTime readTime, int accountId, bool exactReadTime = false) 
	{ 
		try 
		{ 
			this.instanceAccess.WaitOne(); 

			lock (this.accounts) 
			{ 
				// exactReadTime is only compared with the stored flag here; it selects the cache
				// generation and is not passed to storage.
				if (readTime != this.lastAccountReadTime || exactReadTime != this.lastAccountExactReadTime) 
				{ 
					this.accounts.Clear(); 
					this.lastAccountReadTime = readTime; 
					this.lastAccountExactReadTime = exactReadTime; 
				} 
				
				// The factory's result is stored even when it is null because storage found no
				// match, so a missing id is not queried again until the read time, the flag or the
				// cache changes.
				return this.accounts.GetOrAdd(accountId, id => 
				{ 
					var storageQuery = new StorageQueryData 
					{ 
						Query = new QueryData 
						{ 
							Operation = QueryData.ValueEqualOperation, 
							Name = "AccountId", 
							Value = $"{id}" 
						} 
					}; 

					// The delegate runs the account query with the query id it receives and
					// reports whether it matched anything; the first record received is the
					// answer.
					return this.ServiceManager.ReceiveQueryStorageData<AccountData>(queryId => this.accountStorage.QueryAccounts(readTime, storageQuery, queryId) > 0).FirstOrDefault(); 
				}); 
			} 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 
	
	public AccountData GetAccountByReference(DateTime readTime, AccountReferenceData accountReference, bool exactReadTime = false) 
	{ 
		try 
		{ 
			this.instanceAccess.WaitOne(); 
 
			lock (this.referenceAccounts) 
			{ 
				if (readTime != this.lastReferenceAccountReadTime || exactReadTime != this.lastReferenceAccountExactReadTime) 
				{ 
					this.referenceAccounts.Clear(); 
					this.lastReferenceAccountReadTime = readTime; 
					this.lastReferenceAccountExactReadTime = exactReadTime; 
				} 

				return this.referenceAccounts.GetOrAdd(accountReference.GetKey(), _ => 
				{ 
					var storageQuery = new StorageQueryData 
					{ 
						Query = new QueryData 
						{ 
							Operation = QueryData.ValueEqualOperation, 
							Name = "AccountReferenceObject", 
							Value = this.ServiceManager.GetFeature<IObjectSerializer>().Serialize(accountReference) 
						} 
					}; 

					return this.ServiceManager.ReceiveQueryStorageData<AccountData>(queryId => this.accountStorage.QueryAccounts(readTime, storageQuery, queryId) > 0).FirstOrDefault(); 
				}); 
			} 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 
	
	public AccountData[] GetAccountsById(DateTime readTime, int[] accountIds, bool exactReadTime = false) 
	{ 
		try 
		{ 
			this.instanceAccess.WaitOne(); 
			
			lock (this.accounts) 
			{ 
				if (readTime != this.lastAccountReadTime || exactReadTime != this.lastAccountExactReadTime) 
				{ 
					this.accounts.Clear(); 
					this.lastAccountReadTime = readTime; 
					this.lastAccountExactReadTime = exactReadTime; 
				} 
				
				// Only ids absent from the map go into the in-list query; each returned record is
				// stored under its own Id.
				var accountIdsMissing = accountIds.Where(accountId => !this.accounts.ContainsKey(accountId)).ToArray(); 
				
				var storageQuery = new StorageQueryData 
				{ 
					Query = new QueryData 
					{ 
						Operation = QueryData.ValueInListOperation, 
						Name = "AccountId", 
						Values = accountIdsMissing.Select(id => $"{id}").ToArray() 
					} 
				}; 

				var accountDatas = this.ServiceManager.ReceiveQueryStorageData<AccountData>(queryId => this.accountStorage.QueryAccounts(readTime, storageQuery, queryId) > 0); 
				
				for (var i = 0; i < accountDatas.Length; i++) 
				{ 
					var ad = accountDatas[i]; 
					this.accounts[ad.Id] = ad; 
				} 
				
				// An id that storage did not return has no entry and is left out, as in
				// GetAccountsByReference.
				return accountIds.Select(id => this.accounts.TryGetValue(id, out var account) ? account : null).Where(account => account != null).ToArray(); 
			} 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 
	
	public AccountData[] GetAccountsByReference(DateTime readTime, AccountReferenceData[] accountReferences, bool exactReadTime = false) 
	{ 
		try 
		{ 
			this.instanceAccess.WaitOne(); 
			
			var accountReferenceKeys = new Dictionary<AccountReferenceData, string>(); 

			foreach (var ar in accountReferences) 
			{ 
				accountReferenceKeys[ar] = ar.GetKey(); 
			} 
 
			lock (this.referenceAccounts) 
			{ 
				if (readTime != this.lastReferenceAccountReadTime || exactReadTime != this.lastReferenceAccountExactReadTime) 
				{ 
					this.referenceAccounts.Clear(); 
					this.lastReferenceAccountReadTime = readTime; 
					this.lastReferenceAccountExactReadTime = exactReadTime; 
				} 

				// Keys computed before the lock are reused to find the references not yet cached.
				var accountReferencesMissing = accountReferences.Where(accountReference => !this.referenceAccounts.ContainsKey(accountReferenceKeys[accountReference])).ToArray(); 

				// Missing references are queried in chunks of at most 100; 250 of them give chunks
				// of 100, 100 and 50.
				for (var i = 0; i < accountReferencesMissing.Length; i += 100) 
				{ 
					var arsChunk = new AccountReferenceData[Math.Min(100, accountReferencesMissing.Length - i)]; 
					Array.Copy(sourceArray: accountReferencesMissing, sourceIndex: i, destinationArray: arsChunk, destinationIndex: 0, length: arsChunk.Length); 
					
					var storageQuery = new StorageQueryData 
					{ 
						Query = new QueryData 
						{ 
							Operation = QueryData.ValueInListOperation, 
							Name = "AccountReferenceObject", 
							Values = arsChunk.Select(ar => this.ServiceManager.GetFeature<IObjectSerializer>().Serialize(ar)).ToArray() 
						} 
					}; 

					var accountDatas = this.ServiceManager.ReceiveQueryStorageData<AccountData>(queryId => this.accountStorage.QueryAccounts(readTime, storageQuery, queryId) > 0).ToList(); 

					var accountDatasRetrieved = new List<AccountData>(accountDatas.Count); 
					var accountReferencesRetrieved = new List<AccountReferenceData>(accountDatas.Count); 

					foreach (var accountReference in arsChunk) 
					{ 
						var accountReferenceKey = accountReference.GetKey(); 

						// A returned account matches a reference when the reference's key is among
						// the account's own AccountReferences; removing the account afterwards
						// lets each record match only one requested reference.
						var accountDataIndex = accountDatas.FindIndex(a => a.AccountReferences?.Any(ar => ar.GetKey().Equals(accountReferenceKey)) ?? false); 

						if (accountDataIndex >= 0) 
						{ 
							accountDatasRetrieved.Add(accountDatas[accountDataIndex]); 
							accountReferencesRetrieved.Add(accountReference); 
							accountDatas.RemoveAt(accountDataIndex); 
						} 
					} 

					for (var j = 0; j < accountDatasRetrieved.Count; j++) 
					{ 
						var ad = accountDatasRetrieved[j]; 

						// The account is cached under every reference it carries, so another
						// requested reference to the same account that went unmatched above is
						// still found in the final lookup.
						foreach (var ar in ad.AccountReferences) 
						{ 
							this.referenceAccounts[ar.GetKey()] = ad; 
						} 
						
						this.referenceAccounts[accountReferencesRetrieved[j].GetKey()] = ad; 
					} 
				} 

				// References with no cached account are dropped, so the result can be shorter than
				// the input and its positions need not line up with it.
				return accountReferences.Select(ar => 
				{ 
					if (!this.referenceAccounts.TryGetValue(ar.GetKey(), out var account)) return null; 
					return account; 
				}).Where(account => account != null).ToArray(); 
			} 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 
	
	public AccountData[] GetAccountsByResourceReferenceId(DateTime readTime, long[] resourceReferenceIds, bool exactReadTime = false) 
	{ 
		try 
		{ 
			this.instanceAccess.WaitOne(); 
			
			// This lookup bypasses the maps and the read-time state: every call queries storage,
			// and exactReadTime is not used.
			var storageQuery = new StorageQueryData 
			{ 
				Query = new QueryData 
				{ 
					Operation = QueryData.ValueInListOperation, 
					Name = "AccountResourceReferenceId", 
					Values = resourceReferenceIds.Select(id => $"{id}").ToArray() 
				} 
			}; 

			var accountDatas = this.ServiceManager.ReceiveQueryStorageData<AccountData>(queryId => this.accountStorage.QueryAccounts(readTime, storageQuery, queryId) > 0).ToList(); 

			var accountDatasRetrieved = new List<AccountData>(accountDatas.Count); 

			// Output follows input order and each returned record is used once; ids with no record
			// are skipped, and a repeated id gets a second record only if storage returned another
			// match.
			foreach (var resourceReferenceId in resourceReferenceIds) 
			{ 
				var accountDataIndex = accountDatas.FindIndex(a => a.ResourceReferenceId == resourceReferenceId); 

				if (accountDataIndex >= 0) 
				{ 
					accountDatasRetrieved.Add(accountDatas[accountDataIndex]); 
					accountDatas.RemoveAt(accountDataIndex); 
				} 
			} 

			return accountDatasRetrieved.ToArray(); 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 

	public bool IsUnresolved(DateTime readTime, AccountReferenceData accountReference, bool exactReadTime = false) 
	{ 
		try 
		{ 
			this.instanceAccess.WaitOne(); 
			
			lock (this.unresolvableAccountReferences) 
			{ 
				if (readTime != this.lastUnresolvableAccountReadTime || exactReadTime != this.lastUnresolvableAccountExactReadTime) 
				{ 
					this.unresolvableAccountReferences.Clear(); 
					this.lastUnresolvableAccountReadTime = readTime; 
					this.lastUnresolvableAccountExactReadTime = exactReadTime; 
				} 

				// Both true and false are cached, so a reference goes to storage once per read
				// time and flag.
				return this.unresolvableAccountReferences.GetOrAdd(accountReference.GetKey(), _ => this.accountStorage.IsUnresolved(accountReference)); 
			} 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 
	
	public bool[] AreUnresolved(DateTime readTime, AccountReferenceData[] accountReferences, bool exactReadTime = false) 
	{ 
		try 
		{ 
			this.instanceAccess.WaitOne(); 
			
			var accountReferenceKeys = new Dictionary<AccountReferenceData, string>(); 

			foreach (var ar in accountReferences) 
			{ 
				accountReferenceKeys[ar] = ar.GetKey(); 
			} 
 
			lock (this.unresolvableAccountReferences) 
			{ 
				if (readTime != this.lastUnresolvableAccountReadTime || exactReadTime != this.lastUnresolvableAccountExactReadTime) 
				{ 
					this.unresolvableAccountReferences.Clear(); 
					this.lastUnresolvableAccountReadTime = readTime; 
					this.lastUnresolvableAccountExactReadTime = exactReadTime; 
				} 

				var accountReferencesMissing = accountReferences.Where(accountReference => !this.unresolvableAccountReferences.ContainsKey(accountReferenceKeys[accountReference])).ToArray(); 
				// The returned flags are paired with the missing references by index, so storage
				// must return one flag per reference passed.
				var unresolvedArray = this.accountStorage.AreUnresolved(accountReferencesMissing); 

				for (var i = 0; i < accountReferencesMissing.Length; i++) 
				{ 
					this.unresolvableAccountReferences[accountReferenceKeys[accountReferencesMissing[i]]] = unresolvedArray[i]; 
				} 

				return accountReferences.Select(accountReference => this.unresolvableAccountReferences[accountReferenceKeys[accountReference]]).ToArray(); 
			} 
		} 
		finally 
		{ 
			this.instanceAccess.Release(); 
		} 
	} 

	public void ClearOversizedCache() 
	{ 
		// The 10000 limit is applied to each of these four maps separately.
		this.accountReferenceIds.ClearOversizedCache(10000); 
		this.accounts.ClearOversizedCache(10000); 
		this.referenceAccounts.ClearOversizedCache(10000); 
		this.unresolvableAccountReferences.ClearOversizedCache(10000); 
	} 

	/// <summary>
	/// Clear passes -1, which clearCache ignores; the notification's value is likewise not used.
	/// </summary>
	public void Clear() => this.clearCache(-1); 

	protected override void Register() 
	{ 
		base.Register(); 

		// The handler id is kept so Exit can unregister this same subscription.
		this.clearCacheNotifyHandlerId = this.notification.RegisterNotifyHandler<long>("welvanix.cache.accountsChanged", this.clearCache); 
	} 

	/// <summary>
	/// Empties the four maps tied to a read time but keeps the stored read times and flags, so the
	/// next call with the same values refills them from storage without clearing again. The
	/// reference-to-id map is left as it is.
	/// </summary>
	private void clearCache(long readTime) 
	{ 
		this.accounts.Clear(); 
		this.accountReferenceHistoryIds.Clear(); 
		this.referenceAccounts.Clear(); 
		this.unresolvableAccountReferences.Clear(); 
	} 

	protected override void Exit() 
	{ 
		// The subscription is removed before the base shutdown runs.
		this.notification.UnregisterNotifyHandler(this.clearCacheNotifyHandlerId); 
		base.Exit(); 
	} 
}
