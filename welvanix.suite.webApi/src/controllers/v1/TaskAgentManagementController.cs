/*
 * Exposes read, write and delete endpoints for task agent configurations, keyed by host name, over
 * the task agent storage feature. Each action resolves the storage from serviceManager per request
 * and does one storage call inside a try block. Any exception is logged through the logger feature
 * and returned as a 500 response carrying the exception.
 */
#region Using directives.

using System;
using System.Web.Http;
using System.Web.Http.Description;
using System.Linq;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.suite.webApi.attributes;

#endregion


namespace welvanix.suite.webApi.controllers.v1
{
	#region Code.

	/// <remarks>
	/// http requests for this web api controller:
	/// http://127.0.0.1:9002/api/v1/taskAgents
	/// http://127.0.0.1:9002/api/v1/taskAgents/{hostName}
	/// </remarks>
	[RoutePrefix("api/v1")]
	public sealed class TaskAgentManagementController : BaseApiController
	{
		//****
		[Route("taskAgents")]
		[ResponseType(typeof(TaskAgentConfigurationData[]))]
		[UserToken(true)]
		[UserRoles("/configuration/taskAgentManagement")]
		[HttpGet]
		public IHttpActionResult GetAllTaskAgents([FromUri] Guid sessionId)
		{
			// The storage lookup is inside the try, so a failure resolving the feature is also
			// reported as a 500.
			try
			{
				// ToArray enumerates the configurations here, so any deferred enumeration error is
				// caught below rather than surfacing during serialization.
				return Ok(serviceManager.GetFeature<ITaskAgentStorage>(true).GetAgentConfigurations().ToArray());
			}
			catch (Exception error)
			{
				// The null-conditional calls skip logging when serviceManager or the logger is
				// null, so the error response is still returned.
				serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting all task agents: {error}");
				return InternalServerError(error);
			}
		}

		//****
		[Route("taskAgents/{hostName}")]
		[ResponseType(typeof(TaskAgentConfigurationData))]
		[UserToken(true)]
		[UserRoles("/configuration/taskAgentManagement")]
		[HttpGet]
		public IHttpActionResult GetTaskAgent([FromUri] Guid sessionId, [FromUri] string hostName)
		{
			try
			{
				var taskAgent = serviceManager.GetFeature<ITaskAgentStorage>(true).GetAgentConfiguration(hostName);
				// The cast gives both branches one result type; a null configuration becomes 404.
				return taskAgent is null ? (IHttpActionResult)NotFound() : Ok(taskAgent);
			}
			catch (Exception error)
			{
				serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while getting task agent: {error}");
				return InternalServerError(error);
			}
		}

		//****
		[Route("taskAgents")]
		[ResponseType(typeof(bool))]
		[UserToken(true)]
		[UserRoles("/configuration/taskAgentManagement")]
		[HttpPost]
		public IHttpActionResult SetTaskAgent([FromUri] Guid sessionId, [FromBody] TaskAgentConfigurationData taskAgentConfiguration)
		{
			try
			{
				serviceManager.GetFeature<ITaskAgentStorage>(true).SetAgentConfiguration(taskAgentConfiguration);
				// True only signals that the storage call did not throw.
				return Ok(true);
			}
			catch (Exception error)
			{
				serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while setting all task agent: {error}");
				return InternalServerError(error);
			}
		}

		//****
		[Route("taskAgents/{hostName}")]
		[ResponseType(typeof(bool))]
		[UserToken(true)]
		[UserRoles("/configuration/taskAgentManagement")]
		[HttpDelete]
		public IHttpActionResult DeleteTaskAgent([FromUri] Guid sessionId, [FromUri] string hostName)
		{
			try
			{
				serviceManager.GetFeature<ITaskAgentStorage>(true).DeleteAgentConfiguration(hostName);
				// As with SetTaskAgent, true only means the delete call completed without an
				// exception.
				return Ok(true);
			}
			catch (Exception error)
			{
				serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name, $"Error while deleting task agent: {error}");
				return InternalServerError(error);
			}
		}
	}

	#endregion
}
