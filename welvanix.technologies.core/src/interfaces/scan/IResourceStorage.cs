/*
 * Reads stored resource scans. Scans are listed overall or per entry point and described by
 * ScanInformationData. Resources are read by scan and object ids, as roots, as children, or as a
 * child collection to a given depth. They are also reached through query calls that pair a count
 * method with a method taking a StorageQueryData and a Guid query id. Other queries cover resource
 * references, ACLs, scan account references and the resources an account can reach.
 */
namespace welvanix.technologies.core.interfaces.scan
{
    using System;
    using System.Collections.Generic;
    using welvanix.core.framework.data.query;
    using welvanix.core.framework.data.security;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data;
    using welvanix.technologies.core.data.analyzer;
    using welvanix.technologies.core.data.configuration;
    using welvanix.technologies.core.data.scanner;

    public interface IResourceStorage : IFeature
    {
        public ScanInformationData[] GetAllAvailableResourceScans();

        public OldestNewestScanTimeData GetOldestNewestScanTimes();

        public ScanInformationData[] GetSystemEntryPointsResourceScans(int[] systemEntryPointIds);

        public ScanInformationData GetScanInformation(int scanId);

        public int GetResourceCount(int scanId);

        // Read
        public ResourceData[] ReadRootResources(int scanId);

        public ResourceData[] ReadResources(int scanId, int[] objectIds);

        public ResourceData[] ReadChildrenResources(int scanId, int parentObjectId);

        /// <summary>
        /// depth defaults to 1.
        /// </summary>
        public ResourceCollectionData ReadChildrenResourceCollection(int scanId, int parentObjectId, int depth = 1);

        // Query standard data
        public int GetQueryRootResourceCount(DateTime oldestScanTime, DateTime newestScanTime, StorageQueryData query);

        /// <summary>
        /// Root queries select scans by an oldest and newest scan time, while the other queries
        /// take one scan id.
        /// </summary>
        public bool QueryRootResources(DateTime oldestScanTime, DateTime newestScanTime, StorageQueryData query, Guid queryId);

        public int GetQueryChildrenResourceCount(int scanId, int parentResourceId, StorageQueryData query);

        public bool QueryChildrenResources(int scanId, int parentResourceId, StorageQueryData query, Guid queryId);

        public int GetQueryResourceCount(int scanId, StorageQueryData query);

        public bool QueryResources(int scanId, int resourceParts, StorageQueryData query, Guid queryId);

        // Query technology specific data
        public bool QueryResourceReferences(int scanId, StorageQueryData query, Guid queryId);

        public int GetResourceScanWarningCount(int scanId);

        public int GetResourceScanErrorCount(int scanId);

        public Dictionary<int, AccountReferenceData[]> QueryResourceScanAccountReferences(int scanId);

        /// <summary>
        /// Takes a QueryData rather than a StorageQueryData, and retrieveParentAcl adds the parent
        /// ACL to the query.
        /// </summary>
        public bool QueryAccessControlLists(int scanId, bool retrieveParentAcl, QueryData query, Guid queryId);

        public int GetResourceScanAclIdCount(int scanId);

        /// <summary>
        /// With the defaults firstIndex 0 and count int.MaxValue, a call without them asks for
        /// every ACL id from the start; GetResourceScanAclIdCount gives the total for paging.
        /// </summary>
        public int[] GetResourceScanAclIds(int scanId, int firstIndex = 0, int count = int.MaxValue);

        /// <summary>
        /// Takes root resources to start from, a maxLevel bound, paging by firstIndex and count,
        /// and flags for domain users and for only resources whose ACL changed.
        /// </summary>
        public bool QueryAccountAccessibleResources(AccountData account, AccountReferenceData[] commonAccountReferences,
                                                    bool useDomainUsers, bool onlyChangedAclResources,
                                                    ResourceData[] rootResources,
                                                    int maxLevel, int firstIndex, int count,
                                                    Guid queryId);
    }
}
