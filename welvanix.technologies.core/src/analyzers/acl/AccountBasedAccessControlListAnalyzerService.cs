using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.accounts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.core.analyzers.acl
{
	/// <summary>
	/// Base for analyzers that need the accounts behind ACE references; it only adds account lookup
	/// helpers and yields no results of its own.
	/// </summary>
	public abstract class AccountBasedAccessControlListAnalyzerService<TAnalyzerConfigurationData> : AccessControlListAnalyzerService<TAnalyzerConfigurationData> where TAnalyzerConfigurationData : AnalyzerConfigurationData
	{
		/// <summary>
		/// An equality comparer to evaluate wether two AccountReference data objects point to the same account
		/// </summary>
		protected AccountReferenceEqualityComparer AccountReferenceComparer { get; } = new AccountReferenceEqualityComparer();

		[InjectedService(RunLevel.Load)]
		protected IAccountCache accountCache;

		protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, TAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
		{
			// Overwrite this method in inheriting analyzers...
			return null;
		}

		/// <summary>
		/// Gets a dictionary containing all accounts that are referenced in the specified acl from account cache.
		/// The key value contains the account reference (which was used in the acl to reference the account, it could be an SID or a SamAccountname)
		/// The value contains the referenced account object data
		/// </summary>
		/// <param name="scanStartTime">The scan start time as a base for all date operations.</param>
		protected Dictionary<AccountReferenceData, AccountData> GetAclAccounts(DateTime scanStartTime, AccessControlListData acl)
		{
			// Keyed with the reference comparer so an SID and a name pointing to the same account
			// hit the same entry.
			var result = new Dictionary<AccountReferenceData, AccountData>(this.AccountReferenceComparer);
			// Each distinct reference is asked for once, however many ACEs repeat it.
			var accounts = accountCache.GetAccountsByReference(scanStartTime, acl.Aces.Select(ace => ace.AccountReference).Distinct(AccountReferenceComparer).ToArray(), false);

			foreach (var account in accounts)
			{
				// An account is stored under every reference it carries, so lookups succeed by
				// whichever form the ACL used; a later account sharing a reference overwrites the
				// earlier one.
				foreach (var accountReference in account.AccountReferences)
				{
					result[accountReference] = account;
				}
			}
			return result;
		}

		/// <summary>
		/// Creates a friendly display name from the specified account reference
		/// </summary>
		/// <param name="serviceManager">The serviceManager object from the parent class.</param>
		/// <param name="readTime">The time, the data object is treated as read at to evalueate loss or gain of access rights (see <see cref="AnalyzerResultData.AnalyzerEvaluatedAccessRightGain"/> and <see cref="AnalyzerResultData.AnalyzerEvaluatedAccessRightLoss"/>)</param>
		/// <param name="accountReference">The account reference whose name should be retrieved.</param>
		protected LanguageStringData GetAccountDisplayName(ServiceManager serviceManager, DateTime readTime, AccountReferenceData accountReference)
		{
			// Accounts not in the cache fall back to the raw reference id, so a display name is
			// always returned.
			var account = accountCache.GetAccountByReference(readTime, accountReference, false);

			if (account == null) return accountReference.Id.ToLanguageString();

			return account.GetDisplayName(serviceManager);
		}
	}
}
