// Stand-in for SQL Server: the analyzer ids in memory, in place of 028's MsSqlAnalyzerStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.interfaces.analysis;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>A number per analyzer id, given when the analyzer id is first asked for ("welvanix.cache.analyzersChanged" then).</summary>
    public sealed class InMemoryAnalyzerStorageService : InMemoryStorageService, IAnalyzerStorage
    {
        private readonly Dictionary<string, int> analyzerIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        protected override string[] ServiceNames { get; } = { "welvanix.technologies.analyzerStorage" };

        public int GetAnalyzerId(string analyzerId) => GetAnalyzerIds(new[] { analyzerId })[analyzerId];

        public Dictionary<string, int> GetAnalyzerIds(string[] analyzerIds = null)
        {
            bool added;
            Dictionary<string, int> result;
            lock (access)
            {
                var unknown = (analyzerIds ?? new string[0]).Where(analyzerId => !this.analyzerIds.ContainsKey(analyzerId)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                foreach (var analyzerId in unknown)
                    this.analyzerIds[analyzerId] = (int)NextId("technologies.analyzers");
                added = unknown.Length > 0;
                result = (analyzerIds ?? this.analyzerIds.Keys.ToArray()).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(analyzerId => analyzerId, analyzerId => this.analyzerIds[analyzerId]);
            }
            if (added)
                notification.BroadcastNotify("welvanix.cache.analyzersChanged", 0);
            return result;
        }
    }
}
