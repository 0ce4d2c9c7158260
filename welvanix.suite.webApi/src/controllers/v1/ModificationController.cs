/*
 * Exposes the lifecycle of a modification over HTTP under api/v1/modifications. A client creates,
 * reads, lists and deletes a modification and fills it with modify actions, either by id or
 * through a query over a tool collection's analyses. Those actions are then turned into an
 * execution plan of action sequences, and the modification is scheduled, cancelled and monitored.
 * Every action resolves its collaborators per request from the inherited serviceManager and
 * forwards route, query-string and body values to one or two calls. These collaborators are
 * modification storage, the modification manager, license storage, documentation read storage and
 * task pipeline storage. The controller keeps no state between requests, most results go back as
 * 200 OK, and each action catches every exception, logs it and answers 500.
 */
using System;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using System.Collections.Generic;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.licenses;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.suite.core.interfaces;
using welvanix.suite.webApi.attributes;
using welvanix.suite.webApi.data;
using System.Threading.Tasks;

namespace welvanix.suite.webApi.controllers.v1
{
    /// <summary>
    /// The modification rest controller version 1
    /// </summary>
    [RoutePrefix("api/v1")]
    public sealed class ModificationController : BaseApiController
    {
        /// <summary>
        /// Create modification
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="taskPipelineId">The task pipeline id</param>
        /// <param name="scanIds">The scan ids</param>
        /// <param name="analysisIds">The analysis ids</param>
        /// <param name="modificationMode">The modification mode</param>
        /// <returns>The state of the operation</returns>
        [HttpPut]
        [ResponseType(typeof(int))]
        [Route("modifications")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult CreateModification([FromUri]Guid sessionId, [FromUri]Guid taskPipelineId, [FromUri]int[] scanIds, [FromUri]int[] analysisIds, [FromUri]int modificationMode = 258)
        {
            try
            {
                // The new modification is tied to the calling user's id from the inherited
                // userToken session and stamped with UTC time from the ICurrentTime feature rather
                // than read directly from the system clock. When the caller omits
                // modificationMode, the parameter default of 258 is passed through unchanged. The
                // id storage returns is the whole response body and is the key every other route
                // in this controller takes.
                int modificationId = serviceManager.GetFeature<IModificationStorage>(true).CreateModification(userToken.Session.UserId, modificationMode, taskPipelineId, scanIds, analysisIds, serviceManager.GetFeature<ICurrentTime>(true).GetCurrentUtcTime());
                return Ok(modificationId);
            }
            catch (Exception e)
            {
                // The null-conditional calls still let the handler reach the 500 response when
                // serviceManager or the logger feature is null. The interpolated exception
                // includes its stack trace, and the entry is filed under this controller's type
                // name. InternalServerError(e) hands the exception to Web API, which decides how
                // much of it the client sees.
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while creating modification: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modification
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(ModificationInformationData))]
        [Route("modifications/{modificationId}")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult GetModification([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                // Whatever storage returns for the id is sent back as the 200 body; only an
                // exception from storage becomes a 500.
                // GetModificationExecutionPlanPreparationStatus reads this same record to decide
                // plan readiness.
                ModificationInformationData modificationInformation = serviceManager.GetFeature<IModificationStorage>(true).GetModificationInformation(modificationId);
                return Ok(modificationInformation);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting modification: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modifications
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(ModificationInformationData[]))]
        [Route("modifications")]
        [UserToken(false)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult GetModifications([FromUri]Guid sessionId)
        {
            try
            {
                // This action carries UserToken(false), unlike the per-modification actions, and
                // passes no user or modification id, so the result is every modification the
                // storage returns, not a filtered list for the caller.
                ModificationInformationData[] modifications = serviceManager.GetFeature<IModificationStorage>(true).GetAllModificationInformation();
                return Ok(modifications);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting modifications: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Delete modification
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpDelete]
        [ResponseType(typeof(Boolean))]
        [Route("modifications/{modificationId}")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult DeleteModification([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                // The response is true whenever the storage call returns without throwing; no
                // result from storage is inspected here.
                serviceManager.GetFeature<IModificationStorage>(true).DeleteModification(modificationId);
                return Ok(true);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while deleting modification: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Add modify actions
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="modifyActions">The modify actions</param>
        /// <returns>The state of the operation</returns>
        [HttpPost]
        [ResponseType(typeof(Boolean))]
        [Route("modifications/{modificationId}/actions")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult AddModifyActions([FromUri]Guid sessionId, [FromUri]int modificationId, [FromBody]ModifyActionData[] modifyActions)
        {
            try
            {
                // The actions arrive as a JSON array in the body and go to storage exactly as
                // bound; this action checks nothing itself, and a missing body binds to null and
                // is passed on unchanged.
                serviceManager.GetFeature<IModificationStorage>(true).AddModifyActions(modificationId, modifyActions);
                return Ok(true);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while adding modification actions: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Delete modify actions
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="modifyActionIds">The modify action ids</param>
        /// <returns>The state of the operation</returns>
        [HttpDelete]
        [ResponseType(typeof(Boolean))]
        [Route("modifications/{modificationId}/actions")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult DeleteModifyActions([FromUri]Guid sessionId, [FromUri]int modificationId, [FromBody]Guid[] modifyActionIds)
        {
            try
            {
                // Actions are removed by their Guid ids sent in the DELETE body; as with the add
                // route, the answer is true whenever storage does not throw.
                serviceManager.GetFeature<IModificationStorage>(true).DeleteModifyActions(modificationId, modifyActionIds);
                return Ok(true);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while deleting modification actions: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Add query modify actions
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="sourceToolCollectionId">The source tool collection id</param>
        /// <param name="query">The query</param>
        /// <returns>The state of the operation</returns>
        [HttpPost]
        [ResponseType(typeof(Boolean))]
        [Route("modifications/{modificationId}/query-actions")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult AddQueryModifyActions([FromUri]Guid sessionId, [FromUri]int modificationId, [FromUri]Guid sourceToolCollectionId, [FromBody]QueryData query)
        {
            try
            {
                // GetIntValue falls back to int.MaxValue when the license has no
                // MaxModifyActionCount entry, so that value is the sign that no limit is set.
                int maxModifyActionCount = serviceManager.GetFeature<ILicenseStorage>(true).GetIntValue("MaxModifyActionCount", int.MaxValue);
                // Any configured limit at all ends the request with 402 Payment Required, however
                // large it is, because the current number of actions is not compared. Example: a
                // license value of 1000 gives 402, while a missing entry (int.MaxValue) lets the
                // query run. Of the add routes, only this query route reads the license.
                if (maxModifyActionCount < int.MaxValue)
                {
                    return StatusCode(HttpStatusCode.PaymentRequired);
                }

                IModificationStorage modificationStorage = serviceManager.GetFeature<IModificationStorage>(true);
                // The tool collection id is first resolved to its analysis ids, and those ids, not
                // the collection id, are what storage receives alongside the query.
                int[] analysisIds = serviceManager.GetFeature<IToolAnalysisResults>(true).GetToolAnalysisIds(sourceToolCollectionId);
                // Storage takes the query wrapped in a StorageQueryData with only Query set; every
                // other property keeps its default.
                StorageQueryData storageQuery = new StorageQueryData { Query = query };
                modificationStorage.AddQueryModifyActions(modificationId, analysisIds, storageQuery);
                return Ok(true);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while adding query modify actions: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Delete query modify actions
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="sourceToolCollectionId">The source tool collection id</param>
        /// <param name="query">The query</param>
        /// <returns>The state of the operation</returns>
        [HttpDelete]
        [ResponseType(typeof(Boolean))]
        [Route("modifications/{modificationId}/query-actions")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult DeleteQueryModifyActions([FromUri]Guid sessionId, [FromUri]int modificationId, [FromUri]Guid sourceToolCollectionId, [FromBody]QueryData query)
        {
            try
            {
                // Resolves the analysis ids from the tool collection the same way the add route
                // does, but reads no license value and passes the QueryData to storage directly,
                // without a StorageQueryData wrapper.
                IModificationStorage modificationStorage = serviceManager.GetFeature<IModificationStorage>(true);
                int[] analysisIds = serviceManager.GetFeature<IToolAnalysisResults>(true).GetToolAnalysisIds(sourceToolCollectionId);
                modificationStorage.DeleteQueryModifyActions(modificationId, analysisIds, query);
                return Ok(true);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while deleting query modify actions: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Are modify actions added
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="modifyActionIds">The modify action ids</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(Dictionary<Guid, Boolean>))]
        [Route("modifications/{modificationId}/actions")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult AreModifyActionsAdded([FromUri]Guid sessionId, [FromUri]int modificationId, [FromUri]Guid[] modifyActionIds)
        {
            try
            {
                // The ids come from the query string as a repeated modifyActionIds parameter. The
                // dictionary maps each id to the presence flag storage computes for this
                // modification.
                Dictionary<Guid, Boolean> modifyActionsPresence = serviceManager.GetFeature<IModificationStorage>(true).AreModifyActionsAdded(modificationId, modifyActionIds);
                return Ok(modifyActionsPresence);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while checking modification action presence: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Are modify actions added get details
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="modifyActionIds">The modify action ids</param>
        /// <returns>The state of the operation</returns>
        [HttpPut]
        [ResponseType(typeof(Dictionary<Guid, Boolean>))]
        [Route("modifications/{modificationId}/actions")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult AreModifyActionsAddedGetDetails([FromUri]Guid sessionId, [FromUri]int modificationId, [FromBody]Guid[] modifyActionIds)
        {
            try
            {
                // Same storage lookup as the GET route on this path; only the source of the ids
                // differs, here the PUT body, which keeps a long Guid list out of the URL.
                Dictionary<Guid, Boolean> modifyActionsPresence = serviceManager.GetFeature<IModificationStorage>(true).AreModifyActionsAdded(modificationId, modifyActionIds);
                return Ok(modifyActionsPresence);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while checking modification action presence details: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modify actions count
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(Int32))]
        [Route("modifications/{modificationId}/count")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult GetModifyActionsCount([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                // Only the number of actions goes back, not the actions; the second storage
                // argument is fixed to false for this route.
                int modifyActionsCount = serviceManager.GetFeature<IModificationStorage>(true).GetModifyActionCount(modificationId, false);
                return Ok(modifyActionsCount);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting modification action count: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Create modification execution plan
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpPut]
        [ResponseType(typeof(Dictionary<Guid, Guid[]>))]
        [Route("modifications/{modificationId}/plan")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult CreateModificationExecutionPlan([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                IModificationManager modificationManager = serviceManager.GetFeature<IModificationManager>(true);
                // PrepareModification runs synchronously inside the request. When it returns true,
                // the response is an empty dictionary. When it returns false, the manager is asked
                // for the required modify action ids, a map from a Guid to a Guid array, and that
                // map is returned instead. A client tells the two outcomes apart only by whether
                // the object is empty.
                if (modificationManager.PrepareModification(modificationId))
                {
                    // A new empty dictionary, not null, so a successful call always serializes to
                    // a JSON object.
                    Dictionary<Guid, Guid[]> requiredModifyActionsSequences = new Dictionary<Guid, Guid[]>();
                    return Ok(requiredModifyActionsSequences);
                }
                else
                {
                    Dictionary<Guid, Guid[]> requiredModifyActionsSequences = modificationManager.GetRequiredModifyActionIds(modificationId);
                    return Ok(requiredModifyActionsSequences);
                }
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while creating execution plan: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Start modification execution plan preparation
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpPut]
        [ResponseType(typeof(Boolean))]
        [Route("modifications/{modificationId}/plan/preparation")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult StartModificationExecutionPlanPreparation([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                IModificationManager modificationManager = serviceManager.GetFeature<IModificationManager>(true);
                // The modification id is passed as the task's state object and cast back inside,
                // while the manager reference is captured by the lambda. The task is started
                // without await or continuation, so the response does not wait for preparation. An
                // exception thrown in PrepareModification stays on the task and never reaches this
                // catch block.
                Task task = new Task((mid) => { modificationManager.PrepareModification((int)mid); }, modificationId);
                task.Start();
                // True only means the task was started; the GET route on the same path reports how
                // preparation stands.
                return Ok(true);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while starting execution plan preparation: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modification execution plan preparation status
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(Dictionary<Guid, Guid[]>))]
        [Route("modifications/{modificationId}/plan/preparation")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult GetModificationExecutionPlanPreparationStatus([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                // Readiness is judged from the stored State of the modification, not from the task
                // the preparation route started, so this works in any later request.
                ModificationInformationData modificationInformation = serviceManager.GetFeature<IModificationStorage>(true).GetModificationInformation(modificationId);
                // The checks run in order: State 1 answers 200 with a null body, and any State of
                // 2 or more answers 201 with no plan. Every other value, such as 0 or a negative
                // number, falls through to the required action ids. Example: State 3 gives 201,
                // while State 0 gives the dictionary from the manager.
                if (modificationInformation.State == 1) //preparing
                {
                    return Ok<Dictionary<Guid, Guid[]>>(null); // Not ready yet.
                }
                if (modificationInformation.State >= 2) //prepared, modifying or modified
                {
                    return StatusCode(HttpStatusCode.Created); // Already ready for use.
                }
                IModificationManager modificationManager = serviceManager.GetFeature<IModificationManager>(true);
                // Reached only when State is below 1; this is the same manager call the
                // synchronous plan route makes when preparation returns false.
                Dictionary<Guid, Guid[]> requiredModifyActionsSequences = modificationManager.GetRequiredModifyActionIds(modificationId);
                return Ok(requiredModifyActionsSequences);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while starting execution plan preparation: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modification execution plan definition
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(ModificationExecutionPlanData))]
        [Route("modifications/{modificationId}/plan")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult GetModificationExecutionPlan([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                // Reads the stored plan without starting any preparation, so its content depends
                // on a plan having been built by one of the two plan routes.
                ModificationExecutionPlanData modificationExecution = serviceManager.GetFeature<IModificationStorage>(true).GetExecutionPlan(modificationId);
                return Ok(modificationExecution);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting execution plan: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modify action sequence
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="sequenceId">The sequence id</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(ModifyActionSequenceData))]
        [Route("modifications/{modificationId}/plan/sequences/{sequenceId}")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult GetModifyActionSequence([FromUri]Guid sessionId, [FromUri]int modificationId, [FromUri]Guid sequenceId)
        {
            try
            {
                // Both the modification id and the sequence Guid go to storage, which selects the
                // sequence within that modification.
                ModifyActionSequenceData modifyActionSequenceData = serviceManager.GetFeature<IModificationStorage>(true).GetModifyActionSequence(modificationId, sequenceId);
                return Ok(modifyActionSequenceData);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting modify action sequence: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modify action sequences
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(ModifyActionSequenceData[]))]
        [Route("modifications/{modificationId}/plan/sequences")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult GetModifyActionSequences([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                // Returns the plan's sequences as an array, in the order storage provides them.
                ModifyActionSequenceData[] modifyActionSequences = serviceManager.GetFeature<IModificationStorage>(true).GetModifyActionSequences(modificationId);
                return Ok(modifyActionSequences);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting modify action sequences: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modify actions
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="modifyActionIds">The modify action ids</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(ModifyActionData[]))]
        [Route("modifications/{modificationId}/plan/actions")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult GetModifyActions([FromUri]Guid sessionId, [FromUri]int modificationId, [FromUri]Guid[] modifyActionIds)
        {
            try
            {
                // The ids come from a repeated query-string parameter; the PUT route below makes
                // the identical storage call with the ids read from the body instead.
                ModifyActionData[] modifyActions = serviceManager.GetFeature<IModificationStorage>(true).GetModifyActionsList(modificationId, modifyActionIds);
                return Ok(modifyActions);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting modify sequence actions: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modify actions by plan
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="modifyActionIds">The modify action required ids</param>
        /// <returns>The state of the operation</returns>
        [HttpPut]
        [ResponseType(typeof(ModifyActionData[]))]
        [Route("modifications/{modificationId}/plan/actions")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult GetModifyActionsByPlan([FromUri]Guid sessionId, [FromUri]int modificationId, [FromBody]Guid[] modifyActionIds)
        {
            try
            {
                // Differs from the GET route on this path only in reading the ids from the PUT
                // body; the lookup and the returned ModifyActionData array are the same.
                ModifyActionData[] modifyActions = serviceManager.GetFeature<IModificationStorage>(true).GetModifyActionsList(modificationId, modifyActionIds);
                return Ok(modifyActions);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting modify sequence actions by plan: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Delete modification execution plan
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpDelete]
        [ResponseType(typeof(Boolean))]
        [Route("modifications/{modificationId}/plan")]
        [UserToken(true)]
        [UserRoles("/modify/configuration")]
        public IHttpActionResult DeleteModificationExecutionPlan([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                // Calls ClearExecutionPlan rather than DeleteModification, so the modification id
                // stays valid for the other routes; the answer is true whenever storage does not
                // throw.
                serviceManager.GetFeature<IModificationStorage>(true).ClearExecutionPlan(modificationId);
                return Ok(true);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while deleting execution plan: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Schedule modification
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <param name="modificationStart">The modification start data</param>
        /// <returns>The state of the operation</returns>
        [HttpPut]
        [ResponseType(typeof(Guid))]
        [Route("modifications/{modificationId}/execution")]
        [UserToken(true)]
        [UserRoles("/modify/execution")]
        public IHttpActionResult ScheduleModification([FromUri]Guid sessionId, [FromUri]int modificationId, [FromBody]ModificationStartData modificationStart)
        {
            try
            {
                // This route requires the /modify/execution role rather than
                // /modify/configuration. The body is dereferenced for UserComment and
                // StartUtcTime, so a missing body leaves modificationStart null, and the resulting
                // NullReferenceException becomes a 500. The user id comes from the session, and
                // the two trailing arguments are always null here. The returned Guid is the
                // modificationExecutionId the status route expects.
                Guid modificationExecutionId = serviceManager.GetFeature<IModificationManager>(true).ScheduleModification(modificationId, userToken.Session.UserId, modificationStart.UserComment, modificationStart.StartUtcTime, null, null);
                return Ok(modificationExecutionId);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while scheduling modification: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Cancel modification execution
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpDelete]
        [ResponseType(typeof(Boolean))]
        [Route("modifications/{modificationId}/execution")]
        [UserToken(true)]
        [UserRoles("/modify/execution")]
        public IHttpActionResult CancelModificationExecution([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                // Unlike the other write routes, the manager's Boolean result is passed through,
                // so a false result reaches the client as 200 with false rather than as an error.
                Boolean result = serviceManager.GetFeature<IModificationManager>(true).CancelModificationExecution(modificationId);
                return Ok(result);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while canceling modification execution: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modification statistic
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationId">The modification id</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(ModificationStatisticData))]
        [Route("modifications/{modificationId}/execution/statistic")]
        [UserToken(true)]
        [UserRoles("/modify/execution")]
        public IHttpActionResult GetModificationStatistic([FromUri]Guid sessionId, [FromUri]int modificationId)
        {
            try
            {
                // Statistics are read from the documentation read storage, not from modification
                // storage, keyed by the modification id.
                ModificationStatisticData modificationExecutionStatistic = serviceManager.GetFeature<IDocumentationReadStorage>(true).GetModificationExecutionStatistic(modificationId);
                return Ok(modificationExecutionStatistic);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting modification statistic: {e}");
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Get modification execution status
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="modificationExecutionId">The modification execution id</param>
        /// <returns>The state of the operation</returns>
        [HttpGet]
        [ResponseType(typeof(TaskPipelineExecutionStatusData))]
        [Route("modifications/{modificationId}/execution/{modificationExecutionId}")]
        [UserToken(false)]
        [UserRoles("/modify/execution")]
        public IHttpActionResult GetModificationExecutionStatus([FromUri]Guid sessionId, [FromUri]Guid modificationExecutionId)
        {
            try
            {
                // The route contains {modificationId}, but no parameter binds it; only the
                // execution id, as returned by ScheduleModification, selects the status read from
                // task pipeline storage. Like GetModifications, this action carries
                // UserToken(false).
                TaskPipelineExecutionStatusData modificationExecutionStatus = serviceManager.GetFeature<ITaskPipelineStorage>(true).GetTaskPipelineExecutionStatus(modificationExecutionId);
                return Ok(modificationExecutionStatus);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting modification execution status: {e}");
                return InternalServerError(e);
            }
        }
    }
}
