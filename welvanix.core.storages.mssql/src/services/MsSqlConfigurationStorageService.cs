/*
 * Stores configuration values keyed by scope, category, owner and dotted name through stored
 * procedures. Values are serialized to strings by the inherited objectSerializer without type
 * information. Reads return the caller's default while the run level is below Startup, which is
 * the level at which the base class injects its database and serializer fields. Reads also return
 * the default when no value is found or the query throws. Writes broadcast
 * "welvanix.configuration.changed", and activation announces that the storage is available.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.services;

// ReSharper disable once CheckNamespace
namespace welvanix.core.storages.mssql.services {

	public sealed class MsSqlConfigurationStorageService : MsSqlCoreBaseStorageService, IConfigurationStorage {

		/// <summary>
		/// Injected at RunLevel.Load; used by the writes and by Activate.
		/// </summary>
		[InjectedService(RunLevel.Load)]
		private INotification notification = null;


		/// <summary>
		/// Builds a new array on every access.
		/// </summary>
		protected override string[] ServiceNames => new[] { "welvanix.services.storage.configuration" };

		public string[] GetValuePathChildrenNames(int scopeId, int categoryId, int ownerId, string name) {
			if (ServiceManager.CurrentRunLevel < RunLevel.Startup) {
				return Array.Empty<string>();
			}

			// The name is sent with ".%" appended, so "mail.smtp" arrives as "mail.smtp.%".
			using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getConfigurationChildrenNames", new Dictionary<string, object> {
				{ "@Scope", scopeId },
				{ "@Category", categoryId },
				{ "@Owner", ownerId },
				{ "@Name", name + ".%" }
			})) {
				// The HashSet drops duplicate names, and the code sets no order on the returned
				// array.
				var set = new HashSet<string>();
				foreach (DataRow dataRow in dataSetResult.Tables[0].Rows) {
					set.Add(CastValue<string>(dataRow["_name"]));
				}

				return set.ToArray();
			}
		}

		public object GetValue(int scopeId, int categoryId, int ownerId, string name, object defaultValue) {
			if (ServiceManager.CurrentRunLevel < RunLevel.Startup) {
				return defaultValue;
			}

			try {
				using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getConfigurationValue", new Dictionary<string, object> {
					{ "@Scope", scopeId },
					{ "@Category", categoryId },
					{ "@Owner", ownerId },
					{ "@Name", name }
				})) {
					// No table, no row or no column all mean the value is not stored, so the
					// default is returned. Otherwise the first column of the first row is
					// deserialized; a DBNull there reaches the serializer as null through
					// CastValue.
					return dataSetResult.Tables.Count == 0 || dataSetResult.Tables[0].Rows.Count == 0 || dataSetResult.Tables[0].Rows[0].ItemArray.Length == 0 ? defaultValue : objectSerializer.Deserialize<object>(CastValue<string>(dataSetResult.Tables[0].Rows[0][0]), false);
				}
			} catch (Exception ex) {
				// The error is logged and swallowed, so callers always get either a value or their
				// default.
				LogError($"Error while getting configuration value (scopeId = {scopeId}, categoryId = {categoryId}, ownerId = {ownerId}, name = '{name}': {ex})");
				return defaultValue;
			}
		}

		public object[] GetValues(int scopeId, int categoryId, int ownerId, string name, object[] defaultValue) {
			if (ServiceManager.CurrentRunLevel < RunLevel.Startup) {
				return defaultValue;
			}

			try {
				using (DataSet dataSetResult = dataBaseCommandExecution.QueryCommand("core.getConfigurationValue", new Dictionary<string, object> {
					{ "@Scope", scopeId },
					{ "@Category", categoryId },
					{ "@Owner", ownerId },
					{ "@Name", name }
				})) {
					// Runs the same query as GetValue but deserializes the text as object[].
					return dataSetResult.Tables.Count == 0 || dataSetResult.Tables[0].Rows.Count == 0 || dataSetResult.Tables[0].Rows[0].ItemArray.Length == 0 ? defaultValue : objectSerializer.Deserialize<object[]>(CastValue<string>(dataSetResult.Tables[0].Rows[0][0]), false);
				}
			} catch (Exception ex) {
				LogError($"Error while getting configuration value (scopeId = {scopeId}, categoryId = {categoryId}, ownerId = {ownerId}, name = '{name}': {ex})");
				return defaultValue;
			}
		}

		public void SetValue(int scopeId, int categoryId, int ownerId, string name, object value) {
			dataBaseCommandExecution.ExecuteCommand("core.setConfigurationValue", new Dictionary<string, object> {
				{ "@Scope", scopeId },
				{ "@Category", categoryId },
				{ "@Owner", ownerId },
				{ "@Name", name },
				{ "@Value", objectSerializer.Serialize(value, false) }
			});

			// The payload is always 0, so listeners cannot tell which key changed.
			notification.BroadcastNotify("welvanix.configuration.changed", 0);
		}

		public void SetValues(int scopeId, int categoryId, int ownerId, string name, object[] values) {
			dataBaseCommandExecution.ExecuteCommand("core.setConfigurationValue", new Dictionary<string, object> {
				{ "@Scope", scopeId },
				{ "@Category", categoryId },
				{ "@Owner", ownerId },
				{ "@Name", name },
				{ "@Value", objectSerializer.Serialize(values, false) }
			});

			notification.BroadcastNotify("welvanix.configuration.changed", 0);
		}

		protected override void Activate() {
			base.Activate();

			// Sent only after base.Activate has finished.
			notification.BroadcastNotify("welvanix.configuration.storageAvailabe", 1);
		}
	}
}
