// Stand-in for SQL Server: the configuration storage in memory, in place of 019's MsSqlConfigurationStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.interfaces.configuration;

namespace welvanix.storages.inMemory.services
{
    /// <summary>
    /// Values keyed by scope, category, owner and dotted name, kept as serialized text without type information
    /// (as the MS-SQL storage keeps them), so readers get what they would get from SQL Server.
    /// </summary>
    public sealed class InMemoryConfigurationStorageService : InMemoryStorageService, IConfigurationStorage
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        protected override string[] ServiceNames => new[] { "welvanix.services.storage.configuration" };

        public string[] GetValuePathChildrenNames(int scopeId, int categoryId, int ownerId, string name)
        {
            var prefix = key(scopeId, categoryId, ownerId, name) + ".";
            lock (access)
                return values.Keys.Where(path => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(path => path.Substring(prefix.Length).Split('.')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public object GetValue(int scopeId, int categoryId, int ownerId, string name, object defaultValue) =>
            read(scopeId, categoryId, ownerId, name, out var value) ? objectSerializer.Deserialize<object>(value, false) : defaultValue;

        public object[] GetValues(int scopeId, int categoryId, int ownerId, string name, object[] defaultValue) =>
            read(scopeId, categoryId, ownerId, name, out var value) ? objectSerializer.Deserialize<object[]>(value, false) : defaultValue;

        public void SetValue(int scopeId, int categoryId, int ownerId, string name, object value) => write(scopeId, categoryId, ownerId, name, value);

        public void SetValues(int scopeId, int categoryId, int ownerId, string name, object[] values) => write(scopeId, categoryId, ownerId, name, values);

        protected override void Activate()
        {
            base.Activate();
            notification.BroadcastNotify("welvanix.configuration.storageAvailabe", 1);
        }

        private bool read(int scopeId, int categoryId, int ownerId, string name, out string value)
        {
            lock (access)
                return values.TryGetValue(key(scopeId, categoryId, ownerId, name), out value);
        }

        private void write(int scopeId, int categoryId, int ownerId, string name, object value)
        {
            var serialized = objectSerializer.Serialize(value, false);
            lock (access)
                values[key(scopeId, categoryId, ownerId, name)] = serialized;
            notification.BroadcastNotify("welvanix.configuration.changed", 0);
        }

        private static string key(int scopeId, int categoryId, int ownerId, string name) => $"{scopeId}/{categoryId}/{ownerId}/{name}";
    }
}
