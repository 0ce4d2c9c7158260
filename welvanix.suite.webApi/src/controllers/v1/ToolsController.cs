/*
 * Exposes HTTP endpoints under api/v1/tools for reading tool parameter definitions, groups and
 * list items, validating configurations, reading and setting schedules, starting tools, and
 * reading or cancelling execution status. Each action resolves ISuiteApi from the inherited
 * serviceManager on every request, hands it the route, query or body values, and wraps the result
 * in 200 OK. Access rules are declared per action through the UserToken and UserRoles attributes,
 * and the two start actions read the inherited userToken to pass the session's user id. Failures
 * are logged and mapped to 403 for the parameter, schedule and check actions, 412 for
 * ArgumentException in StartTool, and 500 for the other start and execution actions. The method
 * bodies never read sessionId.
 */
using welvanix.core.framework.interfaces.logging;
using welvanix.suite.core.data;
using welvanix.suite.core.interfaces;
using welvanix.suite.webApi.attributes;
using welvanix.suite.webApi.data;
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;

namespace welvanix.suite.webApi.controllers.v1
{
    [RoutePrefix("api/v1")]
    public sealed class ToolsController : BaseApiController
    {
        /// <summary>
        /// Returns parameter definitions for the tools named by toolIds, which binds from repeated
        /// query values such as ?toolIds=a&amp;toolIds=b. Any exception, whatever its cause,
        /// becomes 403, so a client cannot tell a service failure here from a refused request.
        /// </summary>
        [Route("tools/parameters")]
        [ResponseType(typeof(technologies.core.data.configuration.ParameterDefinitionData[]))]
        [UserToken]
        [UserRoles("/information")]
        [HttpGet]
        public IHttpActionResult GetToolParameters([FromUri] Guid sessionId, [FromUri] string[] toolIds)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();

                var result = api.GetToolParameters(toolIds);
                return Ok(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting tool parameters: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// Same flow as GetToolParameters, but it returns parameter group definitions for the given
        /// tool ids.
        /// </summary>
        [Route("tools/parameter-groups")]
        [ResponseType(typeof(technologies.core.data.configuration.ParameterGroupDefinitionData[]))]
        [UserToken]
        [UserRoles("/information")]
        [HttpGet]
        public IHttpActionResult GetToolParameterGroups([FromUri] Guid sessionId, [FromUri] string[] toolIds)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();

                var result = api.GetToolParameterGroups(toolIds);
                return Ok(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting tool parameter groups: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// The Guid comes from the route segment, and the result is whatever GetToolConfiguration
        /// returns for an existing tool collection, declared to clients as
        /// PipelineConfigurationData.
        /// </summary>
        [Route("tools/parameters/{toolCollectionId}")]
        [ResponseType(typeof(PipelineConfigurationData))]
        [UserToken]
        [UserRoles("/information")]
        [HttpGet]
        public IHttpActionResult GetToolParameterFromTool([FromUri] Guid sessionId, [FromUri] Guid toolCollectionId)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();

                var result = api.GetToolConfiguration(toolCollectionId);
                return Ok(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting existing tool parameters: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// Takes the parameter id as a JSON string body and passes null in place of a
        /// configuration, whereas the filtered variant below forwards the caller's configuration
        /// body.
        /// </summary>
        [Route("tools/parameters/list-items")]
        [ResponseType(typeof(ListItemData[]))]
        [UserToken]
        [UserRoles("/information")]
        [HttpPost]
        public IHttpActionResult GetToolParameterListItems([FromUri] Guid sessionId, [FromBody] string parameterId)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();

                var result = api.GetToolParameterListItems(parameterId, null);
                return Ok(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting existing tool parameters: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// The body binds as dynamic, so the call on the next line is bound at runtime and yields a
        /// dynamic value.
        /// </summary>
        [Route("tools/parameters/filtered-list-items")]
        [ResponseType(typeof(ListItemData[]))]
        [UserToken]
        [UserRoles("/information")]
        [HttpPost]
        public IHttpActionResult GetFilteredToolParameterListItems([FromUri] Guid sessionId, [FromUri] string parameterId
            , [FromBody] dynamic toolConfiguration)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();

                // Assigning to a typed ListItemData[] forces a runtime conversion, so Ok<T> gets a
                // static type; if the returned value cannot convert, the exception is caught and
                // answered with 403.
                ListItemData[] result = api.GetToolParameterListItems(parameterId, toolConfiguration);
                return Ok<ListItemData[]>(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting existing tool parameters: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// Returns the schedule stored for one tool collection identified by the route segment.
        /// </summary>
        [Route("tools/schedule/{toolCollectionId}")]
        [ResponseType(typeof(welvanix.core.framework.data.tasks.TaskScheduleData))]
        [UserToken]
        [UserRoles("/information")]
        [HttpGet]
        public IHttpActionResult GetToolSchedule([FromUri] Guid sessionId, [FromUri] Guid toolCollectionId)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();
                var result = api.GetToolSchedule(toolCollectionId);
                return Ok(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting tool schedule: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// Uses POST so the collection ids can travel as a JSON array in the body, while the time
        /// interval stays in the query string. includeCalculated defaults to true when omitted. The
        /// response maps each collection id to an array of schedule entries.
        /// </summary>
        [Route("tools/schedule")]
        [ResponseType(typeof(Dictionary<Guid, welvanix.core.framework.data.tasks.TaskScheduleData[]>))]
        [UserToken]
        [UserRoles("/information")]
        [HttpPost]
        public IHttpActionResult GetToolsSchedules([FromUri] Guid sessionId, [FromBody] Guid[] toolCollectionIds
            , [FromUri] DateTime intervalStartTime, [FromUri] DateTime intervalEndTime, [FromUri] bool includeCalculated = true)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();
                var result = api.GetToolsSchedules(toolCollectionIds, intervalStartTime, intervalEndTime, includeCalculated);
                return Ok(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting tools schedules: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// Starts or schedules tools from a typed ToolStartConfigurationData body, and requires the
        /// listed execution roles rather than the "/information" role used by the read actions.
        /// </summary>
        [Route("tools/schedule")]
        [ResponseType(typeof(Guid))]
        [UserToken]
        [UserRoles(true, new[] { "/tools/execution/configuration", "/tools/execution/start" })]
        [HttpPut]
        public IHttpActionResult ScheduleTool([FromUri] Guid sessionId, [FromUri] string[] toolIds, [FromUri] string name, [FromUri] string description
            , [FromBody] ToolStartConfigurationData toolConfiguration, [FromUri] bool? isManuallyStarted = null
            , [FromUri] Guid? toolCollectionId = null)
        {
            try
            {
                var logger = serviceManager.GetFeature<ILogger>();
                // An id is generated when the caller omits one, so the log line below and the
                // StartTool call use the same collection id.
                toolCollectionId ??= Guid.NewGuid();
                // The inputs, including the whole configuration body, are logged as JSON before
                // the start, so the request is on record even if StartTool throws.
                logger?.Info(GetType().Name, $"Start tool: toolCollectionId = {toolCollectionId}, toolIds = {Newtonsoft.Json.JsonConvert.SerializeObject(toolIds)}" +
                    $", name = {Newtonsoft.Json.JsonConvert.SerializeObject(name)}, description = {Newtonsoft.Json.JsonConvert.SerializeObject(description)}" +
                    $", ToolConfiguration = {Newtonsoft.Json.JsonConvert.SerializeObject(toolConfiguration)}");

                var api = serviceManager.GetFeature<ISuiteApi>();

                // An explicit isManuallyStarted query value wins; otherwise the start counts as
                // manual exactly when the body has no Schedule. For example, a body with a
                // Schedule and no flag passes false, and a body without one passes true. A null
                // body or userToken throws here and ends in the 500 branch.
                Guid result = api.StartTool(userToken!.Session.UserId, toolIds, name, description, toolConfiguration.Parameters!, toolCollectionId.Value
                    , isManuallyStarted ?? toolConfiguration.Schedule is null
                    , toolConfiguration.Schedule);
                return Ok(result);
            }
            catch (Exception err)
            {
                // The error is written both to the diagnostic channel and to the ILogger, and the
                // caller receives 500 carrying the exception.
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while starting tool: {err}");
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while starting tool: {err}");
#pragma warning restore CS8602
                return InternalServerError(err);
            }
        }

        /// <summary>
        /// Replaces the schedule of an existing tool collection and returns the boolean from
        /// SetToolSchedule; any exception becomes 403.
        /// </summary>
        [Route("tools/schedule/{toolCollectionId}")]
        [ResponseType(typeof(bool))]
        [UserToken]
        [UserRoles(true, new[] { "/tools/execution/configuration", "/tools/execution/start" })]
        [HttpPost]
        public IHttpActionResult SetToolSchedule([FromUri] Guid sessionId, [FromUri] Guid toolCollectionId, [FromBody] welvanix.core.framework.data.tasks.TaskScheduleData schedule)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();
                var result = api.SetToolSchedule(toolCollectionId, schedule);
                return Ok(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while setting tool schedule: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// Validates a dynamic configuration against the given tools without starting anything; the
        /// typed local converts the dynamically bound result so Ok&lt;T&gt; has a static type.
        /// </summary>
        [Route("tools/parameters/check")]
        [ResponseType(typeof(ToolConfigurationValidationResultData))]
        [UserToken]
        [UserRoles("/information")]
        [HttpPost]
        public IHttpActionResult CheckToolParameters([FromUri] Guid sessionId, [FromUri] string[] toolIds, [FromBody] dynamic toolConfiguration)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();
                ToolConfigurationValidationResultData result = api.CheckParameters(toolIds, toolConfiguration);
                return Ok<ToolConfigurationValidationResultData>(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while checking tool parameters: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// Accepts either a bare configuration body or an envelope holding schedule and config
        /// members, and always marks the start as manual, unlike ScheduleTool, which derives that
        /// flag.
        /// </summary>
        [Route("tools/execution")]
        [ResponseType(typeof(Guid))]
        [UserToken]
        [UserRoles(true, new[] { "/tools/execution/configuration", "/tools/execution/start" })]
        [HttpPut]
        public IHttpActionResult StartTool([FromUri] Guid sessionId, [FromUri] string[] toolIds, [FromUri] string name, [FromUri] string description
            , [FromBody] dynamic toolConfiguration, [FromUri] Guid? toolCollectionId = null)
        {
            try
            {
                var logger = serviceManager.GetFeature<ILogger>();
#pragma warning disable CS8602
                logger?.Info(GetType().Name, $"Start tool: toolIds = {Newtonsoft.Json.JsonConvert.SerializeObject(toolIds)}" +
                $", name = {Newtonsoft.Json.JsonConvert.SerializeObject(name)}, description = {Newtonsoft.Json.JsonConvert.SerializeObject(description)}" +
                $", ToolConfiguration = {Newtonsoft.Json.JsonConvert.SerializeObject(toolConfiguration)}");
#pragma warning restore CS8602

                var api = serviceManager.GetFeature<ISuiteApi>();
                welvanix.core.framework.data.tasks.TaskScheduleData? schedule;

                // Detects the envelope form. For a body like {"schedule":{...},"config":{...}},
                // schedule is set and only config is passed on; for a body without a usable
                // schedule, the whole body is the configuration.
                try
                {
                    schedule = toolConfiguration.schedule;

                    if (schedule is not null)
                    {
                        // The envelope is unwrapped only when a schedule was found, so a bare
                        // configuration that happens to have a config member is left unchanged.
                        toolConfiguration = toolConfiguration.config;
                    }
                }
                catch
                {
                    // Any failure while reading or converting the schedule member is treated as no
                    // schedule; toolConfiguration keeps the value it had when the exception arose.
                    schedule = null;
                }

                // A new collection id is generated when none was given, and the id returned by
                // StartTool is sent back to the client.
                Guid result = api.StartTool(userToken!.Session.UserId, toolIds, name, description, toolConfiguration
                    , toolCollectionId ?? Guid.NewGuid(), true, schedule);
                return Ok(result);
            }
            catch (ArgumentException err)
            {
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while starting tool: {err}");
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while starting tool: {err}");
#pragma warning restore CS8602
                return StatusCode(HttpStatusCode.PreconditionFailed);
            }
            catch (Exception err)
            {
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while starting tool: {err}");
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while starting tool: {err}");
#pragma warning restore CS8602
                return InternalServerError(err);
            }
        }

        /// <summary>
        /// Lists the execution status of tools with no filter; this GET shares its route with the
        /// POST query below and differs from it only in HTTP method.
        /// </summary>
        [Route("tools/execution")]
        [ResponseType(typeof(welvanix.core.framework.data.tasks.TaskPipelineExecutionStatusData[]))]
        [UserToken(false)]
        [UserRoles("/tools/execution/status")]
        [HttpGet]
        public IHttpActionResult GetToolExecution([FromUri] Guid sessionId)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();

                var result = api.GetToolStatusList();
                return Ok(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting tool execution status: {err}");
#pragma warning restore CS8602
                return InternalServerError(err);
            }
        }

        /// <summary>
        /// Sends a StorageQueryData body to the GetToolStatusList overload, which narrows the
        /// status list that the GET form returns in full.
        /// </summary>
        [Route("tools/execution")]
        [ResponseType(typeof(welvanix.core.framework.data.tasks.TaskPipelineExecutionStatusData[]))]
        [UserToken(false)]
        [UserRoles("/tools/execution/status")]
        [HttpPost]
        public IHttpActionResult QueryToolExecution([FromUri] Guid sessionId, [FromBody] welvanix.core.framework.data.query.StorageQueryData query)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();

                var result = api.GetToolStatusList(query);
                return Ok(result);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting tool execution status: {err}");
#pragma warning restore CS8602
                return InternalServerError(err);
            }
        }

        /// <summary>
        /// Returns the status of one tool collection; failures go to both the diagnostic channel
        /// and the ILogger before the 500 response.
        /// </summary>
        [Route("tools/execution/{toolCollectionId}")]
        [ResponseType(typeof(welvanix.core.framework.data.tasks.TaskPipelineExecutionStatusData))]
        [UserToken(false)]
        [UserRoles("/tools/execution/status")]
        [HttpGet]
        public IHttpActionResult GetToolStatus([FromUri] Guid sessionId, [FromUri] Guid toolCollectionId)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();
                var result = api.GetToolStatus(toolCollectionId);
                return Ok(result);
            }
            catch (Exception err)
            {
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while getting tool status: {err}");
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting tool status: {err}");
#pragma warning restore CS8602
                return InternalServerError(err);
            }
        }

        /// <summary>
        /// Cancels the tools of one collection by route id.
        /// </summary>
        [Route("tools/execution/{toolCollectionId}")]
        [ResponseType(typeof(bool))]
        [UserToken]
        [UserRoles("/tools/execution/cancel")]
        [HttpDelete]
        public IHttpActionResult CancelTool([FromUri] Guid sessionId, [FromUri] Guid toolCollectionId)
        {
            try
            {
                var api = serviceManager.GetFeature<ISuiteApi>();

                // Nothing from CancelTools is read, so the endpoint answers true whenever the call
                // returns without throwing, and 500 otherwise.
                api.CancelTools(toolCollectionId);
                return Ok(true);
            }
            catch (Exception err)
            {
#pragma warning disable CS8602
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while canceling tool: {err}");
#pragma warning restore CS8602
                return InternalServerError(err);
            }
        }
    }
}
