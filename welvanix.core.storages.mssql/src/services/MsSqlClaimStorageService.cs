/*
 * Maps account references to integer claim ids and reads and writes claims by calling stored
 * procedures through the inherited dataBaseCommandExecution. Lookups by a single reference give 0
 * when the input is rejected or the procedure does not return exactly one single-column row. The
 * two writes send their notification only after the id is known. Claim reads build ClaimData from
 * two result tables: one holds the claim rows and the other holds their account references.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.services;

// ReSharper disable once CheckNamespace
namespace welvanix.core.storages.mssql.services {
	/// <summary>
	/// Claim storage over stored procedures; every write that yields a claim id broadcasts
	/// "welvanix.claims.changed" with that id.
	/// </summary>
	public sealed class MsSqlClaimStorageService : MsSqlCoreBaseStorageService, IClaimStorage {

		/// <summary>
		/// Injected at RunLevel.Load and used only by the two write methods.
		/// </summary>
		[InjectedService(RunLevel.Load)]
		private INotification notification = null;


		/// <summary>
		/// The base Load registers this instance as an RPC feature under this name.
		/// </summary>
		protected override string[] ServiceNames { get; } = { "welvanix.services.storage.claim" };


		public int GetClaimId(AccountReferenceData accountReference) {
			// Null references, empty ids and ids equal to a well-known claim name, ignoring case,
			// get 0 without a database call.
			if (accountReference == null || string.IsNullOrEmpty(accountReference.Id)
				|| WellKnownClaims.WellKnownClaimNames.Any(d => d.Equals(accountReference.Id, StringComparison.OrdinalIgnoreCase))) {
				return 0;
			}

			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getClaimId", new Dictionary<string, object> {
				{ "@AccountReferenceId", accountReference.Id },
				{ "@AccountReferenceType", accountReference.Type }
			})) {
				// Only one table holding one row with one column counts as a match; any other
				// shape falls through to 0, so 0 means no claim.
				if (dataSetResult.Tables.Count == 1 && dataSetResult.Tables[0].Rows.Count == 1
					&& dataSetResult.Tables[0].Rows[0].ItemArray.Length == 1) {
					return (int)dataSetResult.Tables[0].Rows[0].ItemArray[0];
				}
			}

			return 0;
		}

		public int[] GetClaimIds(AccountReferenceData[] accountReferences) {

			// Groups the references by Type so that each type needs only one procedure call.
			var idSort = new Dictionary<int, List<AccountReferenceData>>();
			foreach (AccountReferenceData accountReference in accountReferences) {
				if (!idSort.TryGetValue(accountReference.Type, out var list)) {
					list = new List<AccountReferenceData>();
					idSort[accountReference.Type] = list;
				}

				list.Add(accountReference);
			}

			// Any slot that no result row fills stays 0.
			var result = new int[accountReferences.Length];

			foreach (var entry in idSort) {
				// Null ids are sent as new Guid strings, so the id array holds no nulls.
				using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getClaimIds", new Dictionary<string, object> {
					{ "@AccountReferenceIds", entry.Value.Select((AccountReferenceData ar) => ar.Id ?? Guid.NewGuid().ToString()).ToArray() },
					{ "@AccountReferenceType", entry.Key }
				}))
				{
					DataTable table = dataSetResult.Tables[0];
					// Row r is taken to belong to entry.Value[r], and a linear search finds the
					// first input position with the same Type and Id. For example, inputs
					// [(A,1),(B,2),(C,1)] form groups 1:[A,C] and 2:[B], so row 1 of the type-1
					// call is written to index 2.
					for (int r = 0; r < table.Rows.Count; r++) {
						int i = 0;
						for (; i < accountReferences.Length && (accountReferences[i].Type != entry.Key || !string.Equals(accountReferences[i].Id, entry.Value[r].Id)); i++) { }
						result[i] = (int)table.Rows[r][0];
					}
				}
			}

			return result;
		}

		public int AddOrUpdateClaim(AccountReferenceData accountReference, int siteId) {
			if (accountReference == null || string.IsNullOrEmpty(accountReference.Id)
				|| WellKnownClaims.WellKnownClaimNames.Any(d => d.Equals(accountReference.Id, StringComparison.OrdinalIgnoreCase))) {
				return 0;
			}

			// Rejected input returns 0, but a result of unexpected shape returns -1, so callers
			// can tell the two cases apart.
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.addOrUpdateClaim", new Dictionary<string, object> {
				{ "@SiteId", siteId },
				{ "@AccountReferenceId", accountReference.Id },
				{ "@AccountReferenceType", accountReference.Type }
			})) {
				if (dataSetResult.Tables.Count == 1 && dataSetResult.Tables[0].Rows.Count == 1
					&& dataSetResult.Tables[0].Rows[0].ItemArray.Length == 1) {
					var id = (int)dataSetResult.Tables[0].Rows[0].ItemArray[0];

					// Broadcasts only after a valid id has been read.
					notification.BroadcastNotify("welvanix.claims.changed", new[] { id });

					return id;
				}
			}

			return -1;
		}

		/// <summary>
		/// Skips only null or empty ids; unlike AddOrUpdateClaim, it does not check the well-known
		/// claim names.
		/// </summary>
		public void AddClaimAccountReference(int claimId, AccountReferenceData accountReference) {
			if (accountReference == null || string.IsNullOrEmpty(accountReference.Id)) {
				return;
			}

			dataBaseCommandExecution.ExecuteCommand("core.addClaimAccountReference", new Dictionary<string, object> {
				{ "@ClaimId", claimId },
				{ "@AccountReferenceId", accountReference.Id },
				{ "@AccountReferenceType", accountReference.Type }
			});

			// Broadcasts the caller's claimId without looking at any result from the procedure.
			notification.BroadcastNotify("welvanix.claims.changed", new[] { claimId });
		}

		public ClaimData GetClaim(int claimId) {
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getClaim", new Dictionary<string, object> {
				{ "@ClaimId", claimId }
			})) {
				// Table 0 must be a single row whose one column is the site id, and table 1 must
				// give one row per reference with the id and then the type; anything else returns
				// null.
				if (dataSetResult.Tables.Count == 2 && dataSetResult.Tables[0].Rows.Count == 1
					&& dataSetResult.Tables[0].Rows[0].ItemArray.Length == 1) {

					return new ClaimData {
						Id = claimId,
						SiteId = (int)dataSetResult.Tables[0].Rows[0][0],
						AccountReferences = dataSetResult.Tables[1].Rows
							.OfType<DataRow>()
							.Select(dataRow => new AccountReferenceData {
								Id = (string)dataRow[0],
								Type = (int)dataRow[1]
							})
							.ToArray()
					};
				}
			}

			return null;
		}

		public int[] GetAllClaimIds() {
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getAllClaimIds", new Dictionary<string, object> {})) {
				return dataSetResult.Tables[0].Rows
					.OfType<DataRow>()
					.Select(dataRow => (int)dataRow["_id"])
					.ToArray();
			}
		}

		public ClaimData[] GetClaims(int[] claimIds) {
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getClaims", new Dictionary<string, object> {
				{ "@ClaimIds", claimIds }
			})) {
				// Groups table 1 by _claim_id so that each claim row finds its references with one
				// lookup.
				var claimAccountReferences = new Dictionary<int, List<AccountReferenceData>>();
				foreach (DataRow dataRow in dataSetResult.Tables[1].Rows) {
					int claimId = (int)dataRow["_claim_id"];
					if (!claimAccountReferences.TryGetValue(claimId, out var list)) {
						list = new List<AccountReferenceData>();
						claimAccountReferences.Add(claimId, list);
					}
					list.Add(new AccountReferenceData {Id = (string)dataRow["_account_reference_id"], Type = (int)dataRow["_account_reference_type"]});
				}

				// The output follows the row order of table 0; a claim with no reference rows gets
				// an empty array.
				return dataSetResult.Tables[0].Rows
					.OfType<DataRow>()
					.Select(dataRow => {
						int claimId = (int)dataRow["_id"];
						return new ClaimData {
							Id = claimId,
							SiteId = (int)dataRow["_site_id"],
							AccountReferences = claimAccountReferences.TryGetValue(claimId, out var list) ? list.ToArray() : Array.Empty<AccountReferenceData>()
						};
					})
					.ToArray();
			}
		}
	}
}
