/*
 * Exposes stored analysis results under api/v1 through four routes. Two POST routes take a storage
 * query in the body and return either counters or result objects for one tool collection. A GET
 * route lists the available analyses, and a DELETE route removes one analysis by its integer id.
 * Each action looks up a single service feature, calls it once and wraps the value in a 200. Any
 * exception is written to the ILogger and returned as a 500 that carries the exception.
 */
using System;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.data.query;
using welvanix.suite.core.interfaces;
using welvanix.suite.webApi.attributes;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;

namespace welvanix.suite.webApi.controllers.v1
{
    /// <summary>
    /// Queries and deletes analysis results. Every route needs the "/tools/data/analysis" role.
    /// </summary>
    [RoutePrefix("api/v1")]
    public sealed class AnalysisController : BaseApiController
    {
        /// <summary>
        /// Only this route passes false to UserToken; the other three routes in this controller
        /// pass true.
        /// </summary>
        [Route("analysis/{toolCollectionId}/counters")]
        [ResponseType(typeof(AnalysisQueryCountersData))]
        [UserToken(false)]
        [UserRoles("/tools/data/analysis")]
        [HttpPost]
        public IHttpActionResult GetAnalysisCounters([FromUri] Guid sessionId, [FromUri] Guid toolCollectionId, [FromBody] StorageQueryData query)
        {
            try
            {
                var tool = serviceManager.GetFeature<IToolAnalysisResults>(true);
                // The route's toolCollectionId and the body's query go to the feature unchanged,
                // so IToolAnalysisResults alone decides what an empty or missing query matches.
                var result = tool.GetAnalysisQueryCounters(toolCollectionId, query);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Failures here are written only to the ILogger, with the full exception text, and
                // not to a separate diagnostic log.
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting analysis counters: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("analysis/{toolCollectionId}/objects")]
        [ResponseType(typeof(ResourceAnalysisResultData[]))]        
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpPost]
        public IHttpActionResult GetAnalysisResults([FromUri] Guid sessionId, [FromUri] Guid toolCollectionId, [FromBody] StorageQueryData query)
        {
            try
            {
                var tool = serviceManager.GetFeature<IToolAnalysisResults>(true);
                // This takes the same inputs as the counters route but returns the matching result
                // objects rather than their counts.
                var result = tool.GetAnalysisResults(toolCollectionId, query);
                return Ok(result);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting analysis results: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("analysis")]
        [ResponseType(typeof(AnalysisInformationData[]))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpGet]
        public IHttpActionResult GetAvailableAnalyses([FromUri] Guid sessionId)
        {
            try
            {
                var analysisStorage = serviceManager.GetFeature<IAnalysisResultReadStorage>(true);
                // No filter or tool collection is passed, so the list covers every analysis the
                // read storage returns.
                var result = analysisStorage.GetAllAvailableAnalyses();
                return Ok(result);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting analysis information: {ex}");
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// analysisId is an int, unlike the Guid ids used elsewhere; a non-numeric segment fails
        /// route binding before the action runs.
        /// </summary>
        [Route("analysis/{analysisId}")]
        [ResponseType(typeof(bool))]       
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpDelete]
        public IHttpActionResult DeleteAnalysis([FromUri] Guid sessionId, [FromUri] int analysisId)
        {
            try
            {
                // Deletion goes through the write-side storage, which is a separate feature from
                // the read storage that GetAvailableAnalyses lists from.
                var analysisStorage = serviceManager.GetFeature<IAnalysisResultWriteStorage>(true);
                analysisStorage.DeleteAnalysis(analysisId);
                // The body always answers true once DeleteAnalysis returns; any failure arrives as
                // an exception and a 500 instead of false.
                return Ok(true);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while deleting analysis: {ex}");
                return InternalServerError(ex);
            }
        }
    }
}
