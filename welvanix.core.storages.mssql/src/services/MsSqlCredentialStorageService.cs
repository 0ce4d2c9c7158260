/*
 * Stores login credentials through stored procedures, using the command executor and object
 * serializer from the base storage service. AddOrUpdateCredential and DeleteCredential are the
 * writers, and each broadcasts a change keyed by claim and account id. GetCredentials and
 * GetCredential share the private getCredential mapper to turn rows into LoginCredentialData.
 * GetSiteCredentials builds on GetCredentials and a claim cache looked up at call time. Id lookups
 * answer -1 unless the result is exactly one single-column row, and single-object reads answer
 * null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;

// ReSharper disable once CheckNamespace
namespace welvanix.core.storages.mssql.services {
	/// <summary>
	/// Credential storage; changes broadcast "welvanix.credential.changed" with "claim\id", or just
	/// the id when there is no claim.
	/// </summary>
	public sealed class MsSqlCredentialStorageService : MsSqlCoreBaseStorageService, ICredentialStorage {

		/// <summary>
		/// Injected at the Load run level and used only to broadcast credential changes after a
		/// write succeeds.
		/// </summary>
		[InjectedService(RunLevel.Load)]
		private INotification notification = null;


		/// <summary>
		/// The base class registers this name as an RPC feature during Load.
		/// </summary>
		protected override string[] ServiceNames { get; } = { "welvanix.services.storage.credential" };


		public int AddOrUpdateCredential(LoginCredentialData loginCredential) {
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.addOrUpdateCredential", new Dictionary<string, object> {
				{ "@AccountReferenceId", loginCredential.AccountReferenceId },
				{ "@AccountReferenceType", loginCredential.AccountReferenceType },
				{ "@AccountReferenceClaim", loginCredential.AccountReferenceClaim ?? (object)DBNull.Value },
				{ "@Password", loginCredential.Password?.Data ?? (object)DBNull.Value },
				{ "@SidAccountReferenceType", AccountReferenceTypes.SidType },
				{ "@GuidAccountReferenceType", AccountReferenceTypes.GuidType },
				{ "@DisplayName", loginCredential.DisplayName ?? $"{loginCredential.AccountReferenceClaim}\\{loginCredential.AccountReferenceId}" },
				{ "@Properties", objectSerializer.Serialize(loginCredential.Properties) }
			})) {
				// The change is broadcast before the id is returned, and only when the result has
				// a usable shape. Any other shape returns -1 without notifying.
				if (dataSetResult.Tables.Count == 1 && dataSetResult.Tables[0].Rows.Count == 1 && dataSetResult.Tables[0].Rows[0].ItemArray.Length == 1) {
					notification.BroadcastNotify("welvanix.credential.changed", (string.IsNullOrEmpty(loginCredential.AccountReferenceClaim) ? loginCredential.AccountReferenceId : loginCredential.AccountReferenceClaim + "\\" + loginCredential.AccountReferenceId));
					return (int)dataSetResult.Tables[0].Rows[0].ItemArray[0];
				}
			}

			return -1;
		}

		public void DeleteCredential(int credentialId) {
			// Reads the credential before deleting it because the notification key comes from its
			// claim and id; unknown ids do nothing.
			LoginCredentialData cred = GetCredential(credentialId);
			if (cred != null) {
				dataBaseCommandExecution.ExecuteCommand("core.deleteCredential", new Dictionary<string, object> {
					{ "@Id", credentialId }
				});

				notification.BroadcastNotify("welvanix.credential.changed", string.IsNullOrEmpty(cred.AccountReferenceClaim) ? cred.AccountReferenceId : cred.AccountReferenceClaim + "\\" + cred.AccountReferenceId);
			}
		}

		/// <summary>
		/// Expects one table whose first row holds an int count in its first column.
		/// </summary>
		public int GetCredentialCount() {
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getCredentialCount", new Dictionary<string, object> { })) {
				return (int)dataSetResult.Tables[0].Rows[0][0];
			}
		}

		public LoginCredentialData[] GetSiteCredentials(int siteId) {
			LoginCredentialData[] list = GetCredentials();
			var siteCredentials = new List<LoginCredentialData>();
			// The claim cache is fetched from the ServiceManager on each call instead of being
			// injected.
			IClaimCache claimCache = ServiceManager.GetFeature<IClaimCache>();
			foreach (LoginCredentialData loginCredential in list) {
				// Loads every credential and filters by the cached claim's site, so cost grows
				// with the total number of credentials.
				int id = loginCredential.AccountReferenceClaim.GetClaimId(ServiceManager);
				var claim = claimCache.GetClaim(id);
				// Credentials whose claim is missing from the cache are left out, as are those
				// whose claim belongs to another site.
				if (claim != null && claim.SiteId == siteId) {
					siteCredentials.Add(loginCredential);
				}
			}

			return siteCredentials.ToArray();
		}

		public LoginCredentialData[] GetCredentials() {
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getCredentials", new Dictionary<string, object> { })) {
				var loginCredentialDataList = new List<LoginCredentialData>();
				// Any table count other than one yields an empty array.
				if (dataSetResult.Tables.Count == 1) {
					foreach (DataRow dataRow in dataSetResult.Tables[0].Rows) {
						loginCredentialDataList.Add(getCredential(dataRow));
					}
				}

				return loginCredentialDataList.ToArray();
			}
		}

		public LoginCredentialData GetCredential(int credentialId) {
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getCredential", new Dictionary<string, object> {
				{ "@Id", credentialId }
			})) {
				if (dataSetResult.Tables.Count == 1 && dataSetResult.Tables[0].Rows.Count == 1) {
					return getCredential(dataSetResult.Tables[0].Rows[0]);
				}
			}

			return null;
		}

		/// <summary>
		/// Nullable columns go through CastValue, so DBNull becomes null. Id and type are cast
		/// directly and must be non-null. Missing properties text is deserialized from an empty
		/// string, and a password is wrapped only when present.
		/// </summary>
		private LoginCredentialData getCredential(DataRow dataRow) {
			var password = CastValue<string>(dataRow["_password"]);
			return new LoginCredentialData {
				AccountReferenceId = (string)dataRow["_account_reference_id"],
				AccountReferenceType = (int)dataRow["_account_reference_type"],
				AccountReferenceClaim = CastValue<string>(dataRow["_account_reference_claim"]),
				DisplayName = CastValue<string>(dataRow["_display_name"]),
				Properties = objectSerializer.Deserialize<object>(CastValue<string>(dataRow["_properties"]) ?? string.Empty),
				Password = password != null ? new PasswordData(password) : null
			};
		}

		/// <summary>
		/// Uses the same key as AddOrUpdateCredential: id, type and optional claim, plus the Sid
		/// and Guid types. This lets a caller find the id a write produced.
		/// </summary>
		public int GetCredentialId(string accountReferenceId, int accountReferenceType, string accountReferenceClaim) {
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getCredentialId", new Dictionary<string, object> {
				{ "@AccountReferenceId", accountReferenceId },
				{ "@AccountReferenceType", accountReferenceType },
				{ "@AccountReferenceClaim", accountReferenceClaim ?? (object)DBNull.Value },
				{ "@SidAccountReferenceType", AccountReferenceTypes.SidType },
				{ "@GuidAccountReferenceType", AccountReferenceTypes.GuidType }
			})) {
				if (dataSetResult.Tables.Count == 1 && dataSetResult.Tables[0].Rows.Count == 1 && dataSetResult.Tables[0].Rows[0].ItemArray.Length == 1) {
					return (int)dataSetResult.Tables[0].Rows[0].ItemArray[0];
				}
			}

			return -1;
		}

		/// <summary>
		/// Calls the same procedure as GetCredential but reads only the password column, which
		/// skips deserializing the properties.
		/// </summary>
		public PasswordData GetCredentialPassword(int credentialId) {
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getCredential", new Dictionary<string, object> {
				{ "@Id", credentialId }
			})) {
				if (dataSetResult.Tables.Count == 1 && dataSetResult.Tables[0].Rows.Count == 1) {
					DataRow dataRow = dataSetResult.Tables[0].Rows[0];
					// A DBNull password yields null rather than an empty PasswordData.
					return CastValue<string>(dataRow["_password"]) != null ? new PasswordData((string)dataRow["_password"]) : null;
				}
			}

			return null;
		}
	}
}
