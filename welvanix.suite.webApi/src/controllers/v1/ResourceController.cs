/*
 * Exposes versioned HTTP endpoints for reading stored resource scans, querying their resources,
 * and reading resources live through a configuration feature. Each action fetches the feature
 * interface it needs from serviceManager, passes the route, query-string and body values on, and
 * returns the result with Ok. Any exception inside an action becomes InternalServerError instead
 * of leaving the method. Most endpoints read stored scans: by tool, by scan id, or as a
 * point-in-time merge across scans. The paged query endpoints hand a lambda to
 * ReceiveQueryStorageData, which supplies the query id each storage call takes.
 */
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.suite.webApi.attributes;
using welvanix.suite.webApi.controllers;
using welvanix.suite.webApi.data;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.config;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.scan;
using welvanix.suite.core.interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;

namespace welvanix.suite.webApi.controllers.v1
{
    /// <summary>
    /// Every action route below is appended to this prefix, so for example QueryResources answers
    /// at api/v1/resources/scans/{scanId}/query.
    /// </summary>
    [RoutePrefix("api/v1/resources")]
    public sealed class ResourceController
        : BaseApiController
    {
        /// <summary>
        /// Gathers the root resources of every scan linked to the tool and returns them as one flat
        /// array.
        /// </summary>
        [Route("{toolId}")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpGet, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult GetToolRootResources([FromUri] Guid sessionId, [FromUri] Guid toolId)
        {
            try
            {
                // The tool-to-scan mapping comes from a different feature than the resource data
                // itself, so two lookups are needed.
                var toolAnalysisResults = serviceManager.GetFeature<IToolAnalysisResults>(true);

                var scanIds = toolAnalysisResults.GetToolScanIds(toolId);

                var scanStorage = serviceManager.GetFeature<IResourceStorage>(true);
                var resources = new List<ResourceData>();
                // Results are concatenated in the order GetToolScanIds yields the scan ids, with
                // no de-duplication across scans. A tool with no scans gives an empty array, not
                // an error.
                foreach (var scanId in scanIds)
                {
                    resources.AddRange(scanStorage.ReadRootResources(scanId));
                }
                // The list is turned into an array to match the declared ResourceData[] response
                // type.
                return Ok(resources.ToArray());
            }
            catch (Exception e)
            {
                // InternalServerError(Exception) produces a 500 response. Whether exception
                // details reach the client depends on the Web API error-detail policy, not on this
                // code.
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Same aggregation as GetToolRootResources, but it asks each of the tool's scans for the
        /// children of parentId. The same integer parentId is used for every scan.
        /// </summary>
        [Route("{toolId}/{parentId}")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpGet, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult GetToolChildResources([FromUri] Guid sessionId, [FromUri] Guid toolId, [FromUri] int parentId)
        {
            try
            {
                var toolAnalysisResults = serviceManager.GetFeature<IToolAnalysisResults>(true);

                var scanIds = toolAnalysisResults.GetToolScanIds(toolId);

                var scanStorage = serviceManager.GetFeature<IResourceStorage>(true);
                var resources = new List<ResourceData>();
                foreach (var scanId in scanIds)
                {
                    resources.AddRange(scanStorage.ReadChildrenResources(scanId, parentId));
                }
                return Ok(resources.ToArray());
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Reads the root resources of one stored scan. The storage result is returned as is, with
        /// no copying or filtering.
        /// </summary>
        [Route("scans/{scanId}/root-resources")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpGet, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult GetScanRootResources([FromUri] Guid sessionId, [FromUri] Int32 scanId)
        {
            try
            {
                var resources = serviceManager.GetFeature<IResourceStorage>(true).ReadRootResources(scanId);
                return Ok(resources);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Builds the root resources as they stood at the given time. It takes the newest scan
        /// started at or before that time for each system entry point.
        /// </summary>
        [Route("root-resources")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpGet, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult GetRootResources([FromUri] Guid sessionId, [FromUri] DateTime time)
        {
            try
            {
                var resources = new List<ResourceData>();

                var systemStorage = serviceManager.GetFeature<ISystemStorage>(true);
                var resourceStorage = serviceManager.GetFeature<IResourceStorage>(true);

                // Every entry point of every system is collected here. The set removes duplicates
                // if two systems report the same entry point id.
                var systemEntryPointIds = new HashSet<Int32>();

                foreach (var systemId in systemStorage.GetSystemIds())
                {
                    foreach (var systemEntryPoint in systemStorage.GetSystemSystemEntryPoints(systemId))
                    {
                        systemEntryPointIds.Add(systemEntryPoint.Id);
                    }
                }

                // ToUniversalTime treats a DateTime of Unspecified kind as local time, so the
                // query-string format decides which instant is compared.
                var timeUtc = time.ToUniversalTime();

                // Scans that started after the requested time are excluded. A scan starting
                // exactly at timeUtc is kept.
                var scanInformationData = resourceStorage.GetSystemEntryPointsResourceScans(systemEntryPointIds.ToArray())
                    .Where((si) => si.StartTime <= timeUtc).ToArray();

                // The comparison is reversed (s2 against s1), so the newest scans come first.
                // Array.Sort is not stable, so scans with equal start times keep no defined order.
                Array.Sort(scanInformationData, (s1, s2) => s2.StartTime.CompareTo(s1.StartTime));

                // This set grows as scans are consumed. It records which entry points already have
                // roots from a newer scan.
                var addedSystemEntryPointIds = new HashSet<Int32>();

                foreach (var scanInformation in scanInformationData)
                {
                    // A scan is read only if at least one of its relative entry points is still
                    // uncovered. A scan whose entry points were all taken by newer scans is
                    // skipped without touching storage.
                    if (scanInformation.RelativeSystemEntryPoints.Any((rsep) => !addedSystemEntryPointIds.Contains(rsep.SystemEntryPointId)))
                    {
                        // The copy is taken because addedSystemEntryPointIds changes inside the
                        // loop below. Testing against the live set would drop a scan's second and
                        // later roots that share an entry point with a root just added. Example:
                        // entry points {1,2,3}, scan A at t=10 with roots on 1 and 2, scan B at
                        // t=8 with roots on 2 and 3. A adds 1 and 2. B adds only 3, and the loop
                        // then stops.
                        var coveredBeforeScan = new HashSet<Int32>(addedSystemEntryPointIds);
                        foreach (var resource in resourceStorage.ReadRootResources(scanInformation.ScanId))
                        {
                            // Entry points taken by a newer scan are skipped, so each entry point
                            // contributes root resources from one scan only. All roots from that
                            // scan with the same entry point are kept.
                            if (!coveredBeforeScan.Contains(resource.SystemEntryPointId))
                            {
                                addedSystemEntryPointIds.Add(resource.SystemEntryPointId);
                                resources.Add(resource);
                            }
                        }
                    }

                    // This stops early once as many entry points have been taken as exist in
                    // total. Otherwise every remaining scan is examined, and the method returns
                    // whatever was collected.
                    if (addedSystemEntryPointIds.Count == systemEntryPointIds.Count) break;
                }

                return Ok(resources.ToArray());
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Reads the children of one parent resource within one stored scan, returned as storage
        /// gives them.
        /// </summary>
        [Route("scans/{scanId}/child-resources/{parentId}")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpGet, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult GetScanChildResources([FromUri] Guid sessionId, [FromUri] Int32 scanId, [FromUri] Int32 parentId)
        {
            try
            {
                var resources = serviceManager.GetFeature<IResourceStorage>(true).ReadChildrenResources(scanId, parentId);
                return Ok(resources);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Counts root resources that match storageQuery within a scan-time window. Both bounds are
        /// converted to UTC first. It takes the same inputs as QueryRootResources.
        /// </summary>
        [Route("query-root-resources-count")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPost, ResponseType(typeof(Int32))]
        public IHttpActionResult GetQueryRootResourceCount([FromUri] Guid sessionId, [FromUri] DateTime oldestScanTime, [FromUri] DateTime newestScanTime, [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                var count = serviceManager.GetFeature<IResourceStorage>(true).GetQueryRootResourceCount(oldestScanTime.ToUniversalTime(), newestScanTime.ToUniversalTime(), storageQuery);
                return Ok(count);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        [Route("query-root-resources")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPost, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult QueryRootResources([FromUri] Guid sessionId, [FromUri] DateTime oldestScanTime, [FromUri] DateTime newestScanTime, [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                var scanStorage = serviceManager.GetFeature<IResourceStorage>(true);

                // The UTC conversions sit inside the lambda, so they run each time
                // ReceiveQueryStorageData invokes it, using the queryId it supplies.
                var resources = serviceManager.ReceiveQueryStorageData<ResourceData>((queryId) => scanStorage.QueryRootResources(oldestScanTime.ToUniversalTime(), newestScanTime.ToUniversalTime(), storageQuery, queryId));

                return Ok(resources);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// parentResourceId is not part of the route template, so Web API binds it from the query
        /// string. It takes the same inputs as QueryChildrenResources, counting instead of
        /// fetching.
        /// </summary>
        [Route("scans/{scanId}/query-children-resources-count")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPost, ResponseType(typeof(Int32))]
        public IHttpActionResult GetQueryChildrenResourceCount([FromUri] Guid sessionId, [FromUri] Int32 scanId, [FromUri] Int32 parentResourceId, [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                var count = serviceManager.GetFeature<IResourceStorage>(true).GetQueryChildrenResourceCount(scanId, parentResourceId, storageQuery);
                return Ok(count);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Fetches the children of parentResourceId in one scan that match storageQuery. The
        /// storage call runs through ReceiveQueryStorageData with the supplied query id.
        /// </summary>
        [Route("scans/{scanId}/query-children-resources")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPost, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult QueryChildrenResources([FromUri] Guid sessionId, [FromUri] Int32 scanId, [FromUri] Int32 parentResourceId, [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                var scanStorage = serviceManager.GetFeature<IResourceStorage>(true);

                var resources = serviceManager.ReceiveQueryStorageData<ResourceData>((queryId) => scanStorage.QueryChildrenResources(scanId, parentResourceId, storageQuery, queryId));

                return Ok(resources);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Counts all resources in one scan that match storageQuery, with no parent restriction.
        /// </summary>
        [Route("scans/{scanId}/query-count")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPost, ResponseType(typeof(Int32))]
        public IHttpActionResult GetQueryResourceCount([FromUri] Guid sessionId, [FromUri] Int32 scanId, [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                var count = serviceManager.GetFeature<IResourceStorage>(true).GetQueryResourceCount(scanId, storageQuery);
                return Ok(count);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }


        /// <summary>
        /// Fetches matching resources across one scan through ReceiveQueryStorageData. Apart from
        /// the query id, the arguments to QueryResources are fixed here, including the constant
        /// 255.
        /// </summary>
        [Route("scans/{scanId}/query")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPost, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult QueryResources([FromUri] Guid sessionId, [FromUri] Int32 scanId, [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                var scanStorage = serviceManager.GetFeature<IResourceStorage>(true);
                var resources = serviceManager.ReceiveQueryStorageData<ResourceData>((queryId) => scanStorage.QueryResources(scanId, 255, storageQuery, queryId));
                return Ok(resources);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Lists resources the given account can reach. Group memberships selected by the query
        /// flags are added to the check.
        /// </summary>
        [Route("account-accessible")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPost, ResponseType(typeof(AccountAccessibleResourceData[]))]
        public IHttpActionResult GetAccountAccessibleResources([FromUri] Guid sessionId, [FromBody] AccountAccessibleResourcesQueryData query)
        {
            try
            {
                var scanStorage = serviceManager.GetFeature<IResourceStorage>(true);

                // This list holds zero, one or two entries: Everyone first if requested, then
                // Authenticated Users. With both flags false an empty array is passed.
                var commonAccountReferences = new List<welvanix.core.framework.data.security.AccountReferenceData>();

                if (query.UseEveryone)
                {
                    commonAccountReferences.Add(WellKnownAccountReferences.WellKnownSids[WellKnownAccountReferences.EveryoneSidIndex].Pattern.ToAccountReference(1));
                }

                if (query.UseAuthenticatedUsers)
                {
                    commonAccountReferences.Add(WellKnownAccountReferences.WellKnownSids[WellKnownAccountReferences.AuthenticatedUsersSidIndex].Pattern.ToAccountReference(1));
                }

                // Domain users are passed as a flag rather than added to the account list. Paging
                // (FirstIndex, Count) and depth (MaxLevel) come straight from the request body.
                var resources = serviceManager.ReceiveQueryStorageData<AccountAccessibleResourceData>((queryId) => scanStorage.QueryAccountAccessibleResources(query.Account, commonAccountReferences.ToArray(), query.UseDomainUsers, query.OnlyChangedAclResources, query.RootResources, query.MaxLevel, query.FirstIndex, query.Count, queryId));

                return Ok(resources);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// This shares its route with DeleteScan and is told apart by HTTP verb. POST carries the
        /// wanted object ids in the body and returns them from that scan.
        /// </summary>
        [Route("scans/{scanId}")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPost, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult GetObjects([FromUri] Guid sessionId, [FromUri] Int32 scanId, [FromBody] Int32[] objectIds)
        {
            try
            {
                var scanStorage = serviceManager.GetFeature<IResourceStorage>(true);
                return Ok(scanStorage.ReadResources(scanId, objectIds));
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Records resource references as modified through IResourceScanStorage, a different
        /// feature from the read endpoints. It returns true after the call succeeds. A failure
        /// yields a 500, never false.
        /// </summary>
        [Route("scans/modified")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPut, ResponseType(typeof(Boolean))]
        public IHttpActionResult SetModifiedResources([FromUri] Guid sessionId, [FromBody] ResourceReferenceData[] resourceReferences)
        {
            try
            {
                var scanStorage = serviceManager.GetFeature<IResourceScanStorage>(true);
                scanStorage.AddModifiedScanResourceReferences(resourceReferences);
                return Ok(true);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Schedules an update of an existing scan and returns the job id from ScheduleScanUpdate.
        /// </summary>
        [Route("scans/{scanId}/update")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpPut, ResponseType(typeof(Guid))]
        public IHttpActionResult StartScanUpdate([FromUri] Guid sessionId, [FromUri] Int32 scanId, [FromUri] DateTime? startTime = null)
        {
            try
            {
                var suite = serviceManager.GetFeature<ISuiteApi>(true);
                // When startTime is omitted, DateTime.MinValue is passed on. Any meaning of that
                // value is decided by ScheduleScanUpdate.
                var jobId = suite.ScheduleScanUpdate(scanId, startTime ?? DateTime.MinValue);
                return Ok(jobId);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Returns every available resource scan known to storage, without filtering.
        /// </summary>
        [Route("scans")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpGet, ResponseType(typeof(ScanInformationData[]))]
        public IHttpActionResult GetAvailableScans([FromUri] Guid sessionId)
        {
            try
            {
                var scanStorage = serviceManager.GetFeature<IResourceStorage>(true);
                return Ok(scanStorage.GetAllAvailableResourceScans());
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Returns the oldest and newest scan times from storage. These can serve as bounds for the
        /// time-windowed root-resource queries.
        /// </summary>
        [Route("scans/oldest-newest-scan-times")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpGet, ResponseType(typeof(OldestNewestScanTimeData))]
        public IHttpActionResult GetOldestNewestScanTimes([FromUri] Guid sessionId)
        {
            try
            {
                var oldestNewestScanTimeData = serviceManager.GetFeature<IResourceStorage>(true).GetOldestNewestScanTimes();
                return Ok(oldestNewestScanTimeData);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Deletes a stored scan through IResourceScanStorage. It returns true once DeleteScan
        /// returns without throwing.
        /// </summary>
        [Route("scans/{scanId}")]
        [UserToken(true), UserRoles("/tools/data/scan")]
        [HttpDelete, ResponseType(typeof(Boolean))]
        public IHttpActionResult DeleteScan([FromUri] Guid sessionId, [FromUri] Int32 scanId)
        {
            try
            {
                var scanStorage = serviceManager.GetFeature<IResourceScanStorage>(true);
                scanStorage.DeleteScan(scanId);
                return Ok(true);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// The live endpoints need the /configuration/data role instead of /tools/data/scan, and
        /// read through IResourceConfig rather than stored scans.
        /// </summary>
        [Route("live/root-resources")]
        [UserToken(true), UserRoles("/configuration/data")]
        [HttpPost, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult GetLiveRootResources([FromUri] Guid sessionId, [FromBody] LiveRootResourcesQueryData query)
        {
            try
            {
                var rootResources = serviceManager.GetFeature<IResourceConfig>(true).GetRootResources(query);
                return Ok(rootResources);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Unlike the other live endpoints, this passes the calling session's user id from
        /// userToken together with the query.
        /// </summary>
        [Route("live/system-entry-point-resources")]
        [UserToken(true), UserRoles("/configuration/data")]
        [HttpPost, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult GetLiveSystemEntryPointResources([FromUri] Guid sessionId, [FromBody] LiveRootSystemEntryPointQueryData query)
        {
            try
            {
                var systemEntryPointResources = serviceManager.GetFeature<IResourceConfig>(true).GetSystemEntryPointResources(userToken.Session.UserId, query);
                return Ok(systemEntryPointResources);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Returns live children as described by the body query, without a scan id.
        /// </summary>
        [Route("live/children-resources")]
        [UserToken(true), UserRoles("/configuration/data")]
        [HttpPost, ResponseType(typeof(ResourceData[]))]
        public IHttpActionResult GetLiveChildResources([FromUri] Guid sessionId, [FromBody] LiveChildrenResourcesQueryData query)
        {
            try
            {
                var childrenResources = serviceManager.GetFeature<IResourceConfig>(true).GetChildrenResources(query);
                return Ok(childrenResources);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }
    }
}
