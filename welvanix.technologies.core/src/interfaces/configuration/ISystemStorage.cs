/*
 * Stores systems, their entry points and the claims connected to entry points. A system is added
 * by name and URI and found by id, by ids or by URI, while entry points are listed per system or
 * fetched by ids. Entry point queries pair a count method with a query method that takes a
 * StorageQueryData and a caller-supplied Guid. Claim links are written for one entry point and
 * read back per entry point, per system, or as an int-keyed mapping.
 */
namespace welvanix.technologies.core.interfaces.configuration
{
    using System;
    using System.Collections.Generic;
    using welvanix.core.framework.data.query;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data.configuration;

    public interface ISystemStorage : IFeature
    {
        // Retrieve systems
        public int[] GetSystemIds();

        public SystemData AddSystem(string name, string uri);

        public bool UpdateSystem(SystemData system);

        public int GetSystemCount();

        public SystemData GetSystemById(int systemId);

        public SystemData[] GetSystemsByIds(int[] systemIds);

        public SystemData GetSystemByUri(string uri);

        public void DeleteSystem(int systemId);

        // Retrieve system entry points
        public SystemEntryPointData AddSystemEntryPoint(SystemEntryPointData systemEntryPoint);

        public bool UpdateSystemEntryPoint(SystemEntryPointData systemEntryPoint);

        public SystemEntryPointData GetSystemEntryPoint(int systemEntryPointId);

        public SystemEntryPointData[] GetSystemSystemEntryPoints(int systemId);

        public SystemEntryPointData[] GetSystemEntryPoints(int[] systemEntryPointIds);

        public void DeleteSystemEntryPoint(int systemEntryPointId);

        // Query system entry points
        public int GetQuerySystemEntryPointCount(StorageQueryData storageQuery);

        /// <summary>
        /// The method returns only a bool, so the matching entry points are not in its return value
        /// and are tied to the given query id.
        /// </summary>
        public bool QuerySystemEntryPoints(StorageQueryData storageQuery, Guid queryId);

        // Technology resource claims
        public bool ConnectSystemEntryPointToClaim(int systemEntryPointId, int claimId);

        int[] GetSystemEntryPointConnectedClaimIds(int systemEntryPointId);

        int[] GetSystemConnectedClaimIds(int systemId);

        /// <summary>
        /// systemEntryPointIds defaults to null, so a call may leave the ids out.
        /// </summary>
        public Dictionary<int, int[]> GetSystemEntryPointClaimMapping(int[] systemEntryPointIds = null);
    }
}
