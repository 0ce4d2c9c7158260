// Stand-in for SQL Server: the systems and system entry points in memory, in place of 028's MsSqlSystemStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.services.query;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>
    /// Systems, their entry points (one per technology unless the technology's connector allows several) and the
    /// claims connected to each entry point. Deleting a system deletes its entry points.
    /// </summary>
    public sealed class InMemorySystemStorageService : InMemoryStorageService, ISystemStorage
    {
        private readonly Dictionary<int, SystemData> systems = new Dictionary<int, SystemData>();
        private readonly Dictionary<int, SystemEntryPointData> entryPoints = new Dictionary<int, SystemEntryPointData>();
        private readonly Dictionary<int, SortedSet<int>> entryPointClaimIds = new Dictionary<int, SortedSet<int>>();

        [InjectedService(RunLevel.Load)] private ITechnologyConnectorRegistry technologyConnectorRegistry;

        protected override string[] ServiceNames { get; } = { "welvanix.technologies.systemStorage" };

        public int[] GetSystemIds()
        {
            lock (access)
                return systems.Keys.ToArray();
        }

        public SystemData AddSystem(string name, string uri)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException(nameof(name));
            if (string.IsNullOrEmpty(uri))
                throw new ArgumentException(nameof(uri));

            var system = new SystemData { Id = (int)NextId("technologies.systems"), Name = name, Uri = uri, Properties = new PropertyData[0] };
            lock (access)
                systems[system.Id] = system;
            return Copy(system);
        }

        public bool UpdateSystem(SystemData system)
        {
            if (string.IsNullOrEmpty(system?.Name) || string.IsNullOrEmpty(system.Uri))
                throw new ArgumentException(nameof(system));
            lock (access)
            {
                if (!systems.ContainsKey(system.Id))
                    return false;
                systems[system.Id] = Copy(system);
                return true;
            }
        }

        public int GetSystemCount()
        {
            lock (access)
                return systems.Count;
        }

        public SystemData GetSystemById(int systemId) => GetSystemsByIds(new[] { systemId }).FirstOrDefault();

        public SystemData[] GetSystemsByIds(int[] systemIds)
        {
            lock (access)
                return systemIds.Where(systems.ContainsKey).Select(id => Copy(systems[id])).ToArray();
        }

        public SystemData GetSystemByUri(string uri)
        {
            if (string.IsNullOrEmpty(uri))
                throw new ArgumentException(nameof(uri));
            lock (access)
                return Copy(systems.Values.FirstOrDefault(system => string.Equals(system.Uri, uri, StringComparison.OrdinalIgnoreCase)));
        }

        public void DeleteSystem(int systemId)
        {
            lock (access)
            {
                systems.Remove(systemId);
                foreach (var entryPoint in entryPoints.Values.Where(entryPoint => entryPoint.SystemId == systemId).ToArray())
                    DeleteSystemEntryPoint(entryPoint.Id);
            }
        }

        public SystemEntryPointData AddSystemEntryPoint(SystemEntryPointData systemEntryPoint)
        {
            var allowMultipleEntryPoints = technologyConnectorRegistry?.GetTechnologyConnector(systemEntryPoint.TechnologyId)?.ConfigurationConnector.AllowMultipleEntryPoints() ?? false;
            lock (access)
            {
                if (!systems.ContainsKey(systemEntryPoint.SystemId) || !allowMultipleEntryPoints
                    && entryPoints.Values.Any(entryPoint => entryPoint.SystemId == systemEntryPoint.SystemId && entryPoint.TechnologyId == systemEntryPoint.TechnologyId))
                    return null;
                systemEntryPoint.Id = (int)NextId("technologies.systemEntryPoints");
                systemEntryPoint.Name ??= string.Empty;
                entryPoints[systemEntryPoint.Id] = Copy(systemEntryPoint);
                return systemEntryPoint;
            }
        }

        public bool UpdateSystemEntryPoint(SystemEntryPointData systemEntryPoint)
        {
            lock (access)
            {
                if (!entryPoints.TryGetValue(systemEntryPoint.Id, out var stored))
                    return false;
                var updated = Copy(systemEntryPoint);
                updated.SystemId = stored.SystemId;
                entryPoints[systemEntryPoint.Id] = updated;
                return true;
            }
        }

        public SystemEntryPointData GetSystemEntryPoint(int systemEntryPointId) => GetSystemEntryPoints(new[] { systemEntryPointId }).FirstOrDefault();

        public SystemEntryPointData[] GetSystemSystemEntryPoints(int systemId)
        {
            lock (access)
                return entryPoints.Values.Where(entryPoint => entryPoint.SystemId == systemId).Select(Copy).ToArray();
        }

        public SystemEntryPointData[] GetSystemEntryPoints(int[] systemEntryPointIds)
        {
            lock (access)
                return systemEntryPointIds.Where(entryPoints.ContainsKey).Select(id => Copy(entryPoints[id])).ToArray();
        }

        public void DeleteSystemEntryPoint(int systemEntryPointId)
        {
            lock (access)
            {
                entryPoints.Remove(systemEntryPointId);
                entryPointClaimIds.Remove(systemEntryPointId);
            }
        }

        public int GetQuerySystemEntryPointCount(StorageQueryData storageQuery) => query(storageQuery).Length;

        public bool QuerySystemEntryPoints(StorageQueryData storageQuery, Guid queryId) => ServiceManager.SendStorageQueryResults(queryId, query(storageQuery));

        public bool ConnectSystemEntryPointToClaim(int systemEntryPointId, int claimId)
        {
            lock (access)
            {
                if (!entryPointClaimIds.TryGetValue(systemEntryPointId, out var claimIds))
                    entryPointClaimIds[systemEntryPointId] = claimIds = new SortedSet<int>();
                return claimIds.Add(claimId);
            }
        }

        public int[] GetSystemEntryPointConnectedClaimIds(int systemEntryPointId) => GetSystemEntryPointClaimMapping(new[] { systemEntryPointId }).TryGetValue(systemEntryPointId, out var claimIds) ? claimIds : new int[0];

        public int[] GetSystemConnectedClaimIds(int systemId)
        {
            lock (access)
                return entryPoints.Values.Where(entryPoint => entryPoint.SystemId == systemId)
                    .SelectMany(entryPoint => entryPointClaimIds.TryGetValue(entryPoint.Id, out var claimIds) ? claimIds : Enumerable.Empty<int>()).Distinct().ToArray();
        }

        /// <summary>The claims of the given entry points, of all when none are given.</summary>
        public Dictionary<int, int[]> GetSystemEntryPointClaimMapping(int[] systemEntryPointIds = null)
        {
            lock (access)
                return entryPointClaimIds.Where(entry => !(systemEntryPointIds?.Length > 0) || systemEntryPointIds.Contains(entry.Key))
                    .ToDictionary(entry => entry.Key, entry => entry.Value.ToArray());
        }

        /// <summary>A property value query matches when any property of the entry point matches.</summary>
        private SystemEntryPointData[] query(StorageQueryData storageQuery)
        {
            SystemEntryPointData[] matches;
            lock (access)
                matches = entryPoints.Values.Where(entryPoint => (entryPoint.Properties?.Length > 0 ? entryPoint.Properties : new PropertyData[] { null })
                    .Any(property => InMemoryQuery.Matches(new InMemorySystemEntryPointQueryProcessor(entryPoint, property), storageQuery.Query))).Select(Copy).ToArray();
            Func<SystemEntryPointData, object> key = storageQuery.Sorting?.Name switch
            {
                "SystemEntryPointUri" => entryPoint => entryPoint.Uri,
                "SystemEntryPointSystemId" => entryPoint => entryPoint.SystemId,
                "SystemEntryPointTechnologyId" => entryPoint => entryPoint.TechnologyId,
                "SystemEntryPointSiteId" => entryPoint => entryPoint.SiteId,
                _ => entryPoint => entryPoint.Name
            };
            return InMemoryQuery.Page(InMemoryQuery.Sort(matches, key, storageQuery.Sorting), storageQuery.Paging);
        }
    }
}
