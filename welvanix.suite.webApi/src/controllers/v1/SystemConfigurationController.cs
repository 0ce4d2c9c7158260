/*
 * Exposes endpoints under api/v1 to create, read, update, delete and query configured systems and
 * their entry points, each marked [UserToken(true)] and [UserRoles("/configuration/systems")].
 * Every action fetches ISystemStorage from serviceManager per call. Several single lookups and
 * updates map a null result or a false update to 404, and each action logs exceptions through
 * ILogger, if present, before answering HTTP 500. UpdateSystemEntryPoint reads the stored entry
 * point first and, when a WindowsLocalUserManager credential changes, may rewrite a sibling entry
 * point's credential before saving the request's record. The entry-point query runs through
 * serviceManager.ReceiveQueryStorageData, which supplies the query id handed to storage.
 */
using System;
using System.Web.Http.Description;
using System.Linq;
using System.Web.Http;
using welvanix.core.framework;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.logging;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.suite.webApi.attributes;

namespace welvanix.suite.webApi.controllers.v1
{
    [RoutePrefix("api/v1")]
    public sealed class SystemConfigurationController : BaseApiController
    {
        #region - Methods -
        #region - Systems -
        [Route("systems")]
        [ResponseType(typeof(int[]))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpGet]
        public IHttpActionResult GetSystemIds([FromUri]Guid sessionId)
        {
            try
            {
                // Returns only the ids; clients resolve full records through systems/{systemId} or
                // systems/by-ids.
                int[] systemIds = serviceManager.GetFeature<ISystemStorage>().GetSystemIds();

                return Ok(systemIds);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while getting system ids: {0}", e));
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// name and uri are read from the query string, not the body, and the SystemData that
        /// storage creates is returned.
        /// </summary>
        [Route("systems")]
        [ResponseType(typeof(SystemData))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpPut]
        public IHttpActionResult AddSystem([FromUri]Guid sessionId, [FromUri] string name, [FromUri]string uri)
        {
            try
            {
                SystemData systemData = serviceManager.GetFeature<ISystemStorage>().AddSystem(name, uri);

                return Ok(systemData);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while adding system: {0}", e));
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// systems/count and systems/{systemId} are both GET routes; attribute routing ranks the
        /// literal segment ahead of the parameter, so "count" is not parsed as an id.
        /// </summary>
        [Route("systems/count")]
        [ResponseType(typeof(int))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpGet]
        public IHttpActionResult GetSystemCount([FromUri] Guid sessionId)
        {
            try
            {
                int systemCount = serviceManager.GetFeature<ISystemStorage>().GetSystemCount();

                return Ok(systemCount);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while getting system count: {0}", e));
                return InternalServerError(e);
            }
        }

        [Route("systems/{systemId}")]
        [ResponseType(typeof(SystemData))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpGet]
        public IHttpActionResult GetSystem([FromUri] Guid sessionId, [FromUri]int systemId)
        {
            try
            {
                SystemData system = serviceManager.GetFeature<ISystemStorage>().GetSystemById(systemId);

                // A null lookup result is the only case answered with 404; any other result is
                // returned with 200.
                if(system == null)
                {
                    return NotFound();
                }    
                else
                {
                    return Ok(system);
                }
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while getting system: {0}", e));
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// POST is used so the id array can travel in the body; a null array from storage gives
        /// 404, while an empty array still gives 200.
        /// </summary>
        [Route("systems/by-ids")]
        [ResponseType(typeof(SystemData[]))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpPost]
        public IHttpActionResult GetSystems([FromUri] Guid sessionId, [FromBody]int[] systemIds)
        {
            try
            {
                SystemData[] systems = serviceManager.GetFeature<ISystemStorage>().GetSystemsByIds(systemIds);

                if(systems == null)
                {
                    return NotFound();
                }    
                else
                {
                    return Ok(systems);
                }
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while getting system: {0}", e));
                return InternalServerError(e);
            }
        }                

        /// <summary>
        /// The systemId route value is not bound to any parameter; only the body SystemData is
        /// passed to storage.
        /// </summary>
        [Route("systems/{systemId}")]
        [ResponseType(typeof(bool))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpPost]
        public IHttpActionResult UpdateSystem([FromUri] Guid sessionId, [FromBody] SystemData system)
        {
            try
            {
                // A false result from UpdateSystem is answered with 404 and true with 200, so the
                // client never receives false.
                if(!serviceManager.GetFeature<ISystemStorage>().UpdateSystem(system))
                {
                    return NotFound();
                }
                else
                {
                    return Ok(true);
                }
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while updating system: {0}", e));
                return InternalServerError(e);
            }
        }

        [Route("systems/{systemId}")]
        [ResponseType(typeof(bool))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpDelete]
        public IHttpActionResult DeleteSystem([FromUri] Guid sessionId, [FromUri]int systemId)
        {
            try
            {
                // Returns true whenever DeleteSystem does not throw; the call's outcome is not
                // examined, so deleting an unknown id also yields 200.
                serviceManager.GetFeature<ISystemStorage>().DeleteSystem(systemId);

                return Ok(true);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while deleting system: {0}", e));
                return InternalServerError(e);
            }
        }    
        #endregion
        #region - SystemEntryPoints -
        [Route("systems/{systemId}/entry-points")]
        [ResponseType(typeof(SystemEntryPointData[]))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpGet]
        public IHttpActionResult GetSystemSystemEntryPoints([FromUri] Guid sessionId, [FromUri]int systemId)
        {
            try
            {
                // Returns every entry point storage holds for the given system, with no null
                // check, so the result goes back as is.
                SystemEntryPointData[] systemEntryPoints = serviceManager.GetFeature<ISystemStorage>().GetSystemSystemEntryPoints(systemId);

                return Ok(systemEntryPoints);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while getting system entry points: {0}", e));
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// The owning system is taken from the body record, since this route carries no systemId.
        /// </summary>
        [Route("systems/entry-points")]
        [ResponseType(typeof(int))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpPut]
        public IHttpActionResult AddSystemEntryPoint([FromUri]Guid sessionId, [FromBody] SystemEntryPointData systemEntryPoint)
        {
            try
            {
                SystemEntryPointData result = serviceManager.GetFeature<ISystemStorage>().AddSystemEntryPoint(systemEntryPoint);

                // Only the new entry point's Id is returned, not the whole record.
                return Ok(result.Id);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while adding system entry point: {0}", e));
                // The caught exception is logged in full, but the client receives a fixed message
                // naming a duplicate URI and technology as the likely cause rather than the
                // original exception.
                return InternalServerError(new Exception("Failed to create system entry point. Possible reason: another system entry point with the same URI and technology still exist!"));
            }
        }

        [Route("systems/entry-points")]
        [ResponseType(typeof(bool))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpPost]
        public IHttpActionResult UpdateSystemEntryPoint([FromUri] Guid sessionId, [FromBody] SystemEntryPointData systemEntryPoint)
        {
            try
            {
                var systemStorage = serviceManager.GetFeature<ISystemStorage>();
                // The stored record is read before saving so its SystemId, TechnologyId and
                // CredentialId can be compared with the incoming ones; a null here skips the
                // credential branch and leaves the 404 decision to the final update.
                var originalSep = systemStorage.GetSystemEntryPoint(systemEntryPoint.Id);

                // Special case when updating the OS system entry point CredentialId
                if (originalSep != null && 
                    systemEntryPoint.TechnologyId == technologies.core.constants.TechnologyIds.WindowsLocalUserManager &&
                    systemEntryPoint.SystemId == originalSep.SystemId &&
                    originalSep.TechnologyId == technologies.core.constants.TechnologyIds.WindowsLocalUserManager &&
                    systemEntryPoint.CredentialId != originalSep.CredentialId)
                {
                    // Get other system entry points of the system in order to fish the WindowsAgent endpoint to update it's CredentialId
                    var sepd = systemStorage.GetSystemSystemEntryPoints(originalSep.SystemId).FirstOrDefault(sep => sep.TechnologyId == technologies.core.constants.TechnologyIds.WindowsLocalUserManager);
                    
                    // Do the update CredentialId of WindowsAgent
                    if (sepd != null && sepd.CredentialId != systemEntryPoint.CredentialId)
                    {
                        // Reached only when the stored and incoming records are both
                        // WindowsLocalUserManager on the same system with a changed CredentialId,
                        // and the first entry point of that technology found for the system still
                        // holds a different credential. Example: stored entry point on system 4
                        // with credential 2, request sets credential 3, so that first matching
                        // entry point gets credential 3 here; it may be the very record being
                        // updated.
                        sepd.CredentialId = systemEntryPoint.CredentialId;
                        // The result of this extra update is not checked; only the update below
                        // decides between 404 and 200.
                        systemStorage.UpdateSystemEntryPoint(sepd);
                    }
                }
                
                // A false result means storage updated nothing and is answered with 404.
                if(!systemStorage.UpdateSystemEntryPoint(systemEntryPoint))
                {
                    return NotFound();
                }
                else
                {
                    return Ok(true);
                }
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while updating system entry point: {0}", e));
                return InternalServerError(e);
            }
        }

        [Route("systems/entry-points/resolve")]
        [ResponseType(typeof(SystemEntryPointData[]))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpPost]
        public IHttpActionResult GetSystemEntryPoints([FromUri]Guid sessionId, [FromBody]int[] systemEntryPointIds)
        {
            try
            {
                // The ids come from the POST body, and the storage result is returned without a
                // null or count check, so missing ids are not reported separately.
                SystemEntryPointData[] systemEntryPoints = serviceManager.GetFeature<ISystemStorage>().GetSystemEntryPoints(systemEntryPointIds);
                
                return Ok(systemEntryPoints);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while getting system entry points: {0}", e));
                return InternalServerError(e);
            }
        }
        
        [Route("systems/entry-points/query")]
        [ResponseType(typeof(SystemEntryPointData[]))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpPost]
        public IHttpActionResult QuerySystemEntryPoints([FromUri]Guid sessionId, [FromBody]StorageQueryData storageQuery)
        {
            try
            {
                // Fetched once outside the lambda, so the closure reuses this storage instance
                // when it runs.
                ISystemStorage systemStorage = serviceManager.GetFeature<ISystemStorage>();

                // ReceiveQueryStorageData hands the lambda a queryId, which is passed with the
                // request's storageQuery to QuerySystemEntryPoints, and its typed result becomes
                // the response array.
                SystemEntryPointData[] result = serviceManager.ReceiveQueryStorageData<SystemEntryPointData>((queryId) =>
                {                    
                    return systemStorage.QuerySystemEntryPoints(storageQuery, queryId);
                });
                
                return Ok(result);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while querying system entry points: {0}", e));
                return InternalServerError(e);
            }
        }
        
        [Route("systems/entry-points/count")]
        [ResponseType(typeof(int))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpPost]
        public IHttpActionResult GetQuerySystemEntryPointCount([FromUri]Guid sessionId, [FromBody]StorageQueryData storageQuery)
        {
            try
            {              
                // Takes the same StorageQueryData as the query endpoint but calls storage
                // directly, without ReceiveQueryStorageData or a query id.
                int result = serviceManager.GetFeature<ISystemStorage>().GetQuerySystemEntryPointCount(storageQuery);
                
                return Ok(result);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while querying system entry point count: {0}", e));
                return InternalServerError(e);
            }
        }
        
        [Route("systems/entry-points/{systemEntryPointId}")]
        [ResponseType(typeof(SystemEntryPointData))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpGet]
        public IHttpActionResult GetSystemEntryPoint([FromUri]Guid sessionId, [FromUri]int systemEntryPointId)
        {
            try
            {
                ISystemStorage systemStorage = serviceManager.GetFeature<ISystemStorage>();
                SystemEntryPointData systemEntryPoint = systemStorage.GetSystemEntryPoint(systemEntryPointId);
                
                // A null lookup result gives 404; any stored entry point is returned with 200.
                if(systemEntryPoint == null)
                {
                    return NotFound();
                }    
                else
                {
                    return Ok(systemEntryPoint);
                }
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while getting system entry point: {0}", e));
                return InternalServerError(e);
            }
        }

        [Route("systems/entry-points/{systemEntryPointId}")]
        [ResponseType(typeof(bool))]
        [UserToken(true)]
        [UserRoles("/configuration/systems")]
        [HttpDelete]
        public IHttpActionResult DeleteSystemEntryPoint([FromUri]Guid sessionId, [FromUri]int systemEntryPointId)
        {
            try
            {
                // As with DeleteSystem, true is returned whenever no exception is thrown, whether
                // or not the id existed.
                serviceManager.GetFeature<ISystemStorage>().DeleteSystemEntryPoint(systemEntryPointId);

                return Ok(true);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while deleting system entry point: {0}", e));
                return InternalServerError(e);
            }
        }        
        #endregion
        #endregion
    }
}
