/*
 * Stores a resource scan while it runs. A scan is created with relative entry points and an
 * original scan id, then written by writers named by Guids, and each writer finishes its resource
 * collections. Unprocessed scan resources form a queue per scan, site and entry point. Their count
 * and dequeue calls take a minimum seconds value, and deletion takes long ids. Task counts per
 * scan, site and entry point go up and down, and CloseScan records the result against a task
 * pipeline Guid and a task id.
 */
namespace welvanix.technologies.core.interfaces.scan
{
    using System;
    using welvanix.core.framework.data.query;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data;
    using welvanix.technologies.core.data.scanner;

    public interface IResourceScanStorage : IFeature
    {
        // Scan
        public int CreateScan(int userId, int mode, DateTime scanTime, RelativeSystemEntryPointData[] relativeSystemEntryPoints, int originalScanId);

        public int GetScanResourceCount(int scanId);

        public int GetMaxResourceId(int scanId);

        public int GetScanTaskCount(int scanId, int siteId, int systemEntryPointId);

        /// <summary>
        /// Returns an int, while DecrementScanTaskCount returns nothing.
        /// </summary>
        public int IncrementScanTaskCount(int scanId, int siteId, int systemEntryPointId);

        public void DecrementScanTaskCount(int scanId, int siteId, int systemEntryPointId);

        // Scan Task
        public int WriteResources(int scanId, Guid writerId, ResourceCollectionData resources);

        public void FinishWriterResourceCollections(int scanId, Guid writerId);

        public void AddModifiedScanResourceReferences(ResourceReferenceData[] resources);

        public ResourceReferenceData[] GetModifiedScanResourceReferences(int scanId);

        public void EnqueueUnprocessedScanResources(int scanId, int systemEntryPointId, ScanResourceData[] scanResources);

        public int GetUnprocessedScanResourceCount(int scanId, int siteId, int systemEntryPointId, int minDequeueSeconds);

        /// <summary>
        /// Returns at most maxResourceCount items, and minDequeueSeconds is passed here just as to
        /// the count call.
        /// </summary>
        public ScanResourceData[] DequeueUnprocessedScanResources(int scanId, int siteId, int systemEntryPointId, int maxResourceCount, int minDequeueSeconds);

        public void DeleteUnprocessedScanResources(int scanId, int siteId, int systemEntryPointId, long[] scanResourceIds);

        public int CloseScan(Guid taskPipelineId, string taskId, int scanId, int originalScanId, int result);

        public void DeleteScan(int scanId);

        public void RemoveUnusedResourceData();
    }
}
