/*
 * Exposes script storage and scheduled script runs over HTTP under api/v1/scripts. Script actions
 * call IScriptStorage directly. Scheduled runs are stored as task configurations with type id
 * "welvanix.script.execution" and a ScriptExecutionTaskParameter that carries the schedule and
 * execution data; the task's ContextId is the run's public id. Every action relies on the
 * per-thread serviceManager and userToken of the base class, catches all exceptions, logs them
 * through ILogger when one is available, and answers 500 with the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.interfaces;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.scripting;
using welvanix.suite.webApi.controllers.v1;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces;
using welvanix.suite.webApi.attributes;
using welvanix.core.framework.extensions;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.tasks;
using welvanix.suite.webApi.data;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.claim;
using welvanix.technologies.core.interfaces.accounts;

namespace welvanix.suite.webApi.controllers.v1
{
    [RoutePrefix("api/v1/scripts")]
    public sealed class ScriptController : BaseApiController
    {
        [Route("script-ids"), ResponseType(typeof(string[])), UserToken, UserRoles("/scripts/script/read"), HttpGet]
        public IHttpActionResult GetScriptIds(Guid sessionId)
        {
            try
            {
                var scriptIds = serviceManager.GetFeature<IScriptStorage>().GetScriptIds();
                // The id list from storage is returned unchanged, with no filtering or paging
                // applied here.
                return Ok(scriptIds);
            }
            catch (Exception ex)
            {
                // Logging uses null-conditional calls, so a missing service manager or logger does
                // not throw again inside the catch, and the original exception still reaches the
                // client.
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting script ids: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("script/{scriptId}"), ResponseType(typeof(ScriptData)), UserToken, UserRoles("/scripts/script/read"), HttpGet]
        public IHttpActionResult GetScript(Guid sessionId, [FromUri] string scriptId)
        {
            try
            {
                var script = serviceManager.GetFeature<IScriptStorage>().GetScript(scriptId);

                // Scripts with a LibraryId have their text masked before being returned. Each
                // non-whitespace character becomes '.', so "if x\n  y" comes back as ".. .\n  ."
                // with its length and line layout intact.
                if (!string.IsNullOrEmpty(script.LibraryId))
                {
                    var obfuscatedText = new StringBuilder(script.ScriptText);
                    for (var i = 0; i < obfuscatedText.Length; i++)
                    {
                        if (!Char.IsWhiteSpace(obfuscatedText[i]))
                        {
                            obfuscatedText[i] = '.';
                        }
                    }
                    script.ScriptText = obfuscatedText.ToString();
                }

                return Ok(script);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting script: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("script"), UserToken, UserRoles("/scripts/script/write"), HttpPut]
        public IHttpActionResult AddScript(Guid sessionId, [FromBody] ScriptData script)
        {
            try
            {
                var scriptStorage = serviceManager.GetFeature<IScriptStorage>();

                // LibraryId is cleared, so a script added here is never masked by GetScript.
                // EditTime and AuthorId are set on the server and overwrite any values the client
                // sent. A null body throws here and ends as a 500.
                script.LibraryId = null;
                script.EditTime = serviceManager.GetFeature<ICurrentTime>().GetCurrentUtcTime();
                script.AuthorId = userToken.UserInformation.Id;

                scriptStorage.AddScript(script);
                return Ok();
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while adding script: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("script/{scriptId}"), UserToken, UserRoles("/scripts/script/write"), HttpDelete]
        public IHttpActionResult DeleteScript(Guid sessionId, [FromUri] string scriptId)
        {
            try
            {
                var scriptStorage = serviceManager.GetFeature<IScriptStorage>();

                scriptStorage.DeleteScript(scriptId);
                return Ok();
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while deleting script: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("script/{scriptId}/results"), ResponseType(typeof(ScriptExecutionResultData[])), UserToken, UserRoles("/scripts/result/read"), HttpGet]
        public IHttpActionResult GetScriptExecutionResults(Guid sessionId, [FromUri] string scriptId,[FromUri] int firstIndex, [FromUri] int count)
        {
            try
            {
                // firstIndex and count are passed to storage unchecked, so any range or paging
                // handling happens in the storage.
                var scriptExecutionResults = serviceManager.GetFeature<IScriptStorage>().GetScriptExecutionResults(scriptId, firstIndex, count);
                return Ok(scriptExecutionResults);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting script results: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("scheduled-execution"), ResponseType(typeof(ScheduledScriptExecutionData[])), ResponseType(typeof(Guid)), UserToken, UserRoles("/scripts/execution/read"), HttpGet]
        public IHttpActionResult GetScheduledScriptExecutions(Guid sessionId)
        {
            try
            {
                // Only tasks of type "welvanix.script.execution" are returned; when a feature is
                // missing or yields null, the result is an empty array rather than an error.
                var tasks = serviceManager?.GetFeature<ITaskConfigurationStorage>()?.GetTasks(null, new int[] { 1 }, null, null, true)?.Where(task => task.TaskTypeId == "welvanix.script.execution")?.ToArray() ?? Array.Empty<TaskConfigurationData>();
                var scheduledToolStarts = new List<ScheduledScriptExecutionData>();
                foreach (var task in tasks)
                {
                    // The cast expects every script-execution task to carry a
                    // ScriptExecutionTaskParameter. Any other parameter type throws
                    // InvalidCastException, and the whole call returns 500.
                    var scriptExecutionTaskParameter = (ScriptExecutionTaskParameter)task.Parameter;
                    // The task's ContextId is exposed as the scheduled execution's Id.
                    // AddScheduledScriptExecution returns this same value, and
                    // DeleteScheduledScriptExecution expects it.
                    scheduledToolStarts.Add(new ScheduledScriptExecutionData 
                    {
                        Id = task.ContextId,
                        Schedule = scriptExecutionTaskParameter.TaskSchedule,   
                        ScriptExecution = scriptExecutionTaskParameter.ScriptExecution,
                        DeleteScriptAfterExecution = scriptExecutionTaskParameter.DeleteScriptAfterExecution,
                        SiteId = task.SiteId
                    });
                }

                return Ok(scheduledToolStarts.ToArray());
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting scheduled script executions: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("scheduled-execution"), ResponseType(typeof(Guid)), UserToken, UserRoles("/scripts/execution/write"), HttpPut]
        public IHttpActionResult AddScheduledScriptExecution(Guid sessionId, [FromBody] ScheduledScriptExecutionData scheduledScriptExecution)
        {
            try
            {
                // A missing schedule becomes a start at the current UTC time. Its Id is left empty
                // so that the steps below can fill it in.
                if (scheduledScriptExecution.Schedule == null)
                {
                    scheduledScriptExecution.Schedule = new TaskScheduleData 
                    {
                        Id = Guid.Empty,
                        StartUtcTime = serviceManager.GetFeature<ICurrentTime>().GetCurrentUtcTime()
                    };
                }

                // For example, a body with an empty Id and no Schedule gets Id = G (a new Guid),
                // Schedule.Id = G and StartUtcTime = now. A non-empty Id or Schedule.Id sent by
                // the client is kept.
                if (scheduledScriptExecution.Id == Guid.Empty)
                {
                    scheduledScriptExecution.Id = Guid.NewGuid();
                }

                if (scheduledScriptExecution.Schedule.Id == Guid.Empty)
                {
                    scheduledScriptExecution.Schedule.Id = scheduledScriptExecution.Id;
                }

                // DeleteScriptAfterExecution is kept only for schedules whose frequency is Never.
                // A true value with any other frequency is stored as false.
                var task = new TaskConfigurationData
                {
                    ContextId = scheduledScriptExecution.Id,
                    ScheduledTime = scheduledScriptExecution.Schedule.StartUtcTime,
                    SiteId = scheduledScriptExecution.SiteId,
                    TaskTypeId = "welvanix.script.execution",
                    Parameter = new ScriptExecutionTaskParameter
                    {
                        DeleteScriptAfterExecution = scheduledScriptExecution.DeleteScriptAfterExecution && scheduledScriptExecution.Schedule.ScheduleFrequency == welvanix.core.framework.constants.tasks.TaskScheduleFrequencies.Never,
                        ScriptExecution = scheduledScriptExecution.ScriptExecution,
                        TaskSchedule = scheduledScriptExecution.Schedule,
                    },
                };

                // The task is saved as a single new task, and its ContextId is returned as the
                // handle for later deletion.
                serviceManager.GetFeature<ITaskConfigurationStorage>().SaveNewTasks(new[] { task });

                return Ok(task.ContextId);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while adding scheduled script execution: {ex}");
                return InternalServerError(ex);
            }   
        }

        [Route("scheduled-execution/{scheduledScriptExecutionId}"), ResponseType(typeof(bool)), UserToken, UserRoles("/scripts/execution/write"), HttpDelete]
        public IHttpActionResult DeleteScheduledScriptExecution(Guid sessionId, [FromUri] Guid scheduledScriptExecutionId)
        {
            try
            {
                // The lookup uses the same task query as GetScheduledScriptExecutions, so only
                // executions that list can show are found. If a feature or the query yields null,
                // task stays null and the call answers false instead of failing.
                var task = serviceManager?.GetFeature<ITaskConfigurationStorage>()?.GetTasks(null, new [] { 1 }, null, null, true)?.FirstOrDefault(t => t.TaskTypeId == "welvanix.script.execution" && t.ContextId == scheduledScriptExecutionId);
                if (task != null)
                {
                    serviceManager.GetFeature<ITaskConfigurationStorage>().DeleteWaitingRootTasks(task.ContextId);
                }

                // The response is true when a matching task was found and deleted by ContextId
                // through DeleteWaitingRootTasks, and false otherwise, for example for an unknown
                // id.
                return Ok(task != null);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while deleting scheduled script execution: {ex}");
                return InternalServerError(ex);
            }
        }
    }
}
