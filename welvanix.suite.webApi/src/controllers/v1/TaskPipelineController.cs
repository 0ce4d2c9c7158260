using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.tasks;
using welvanix.suite.webApi.attributes;

namespace welvanix.suite.webApi.controllers.v1
{
	/// <summary>
	/// All pipeline routes need a user token and the information role.
	/// </summary>
	[RoutePrefix("api/v1")]
	public sealed class TaskPipelineController : BaseApiController
	{
		/// <summary>
		/// Gets the list of all configured pipelines with their execution status
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		[Route("pipelines")]
		[ResponseType(typeof(TaskPipelineExecutionStatusData[]))]
		[UserToken]
		[UserRoles("/information")]
		[HttpGet]
		public IHttpActionResult GetPipelinesStatus([FromUri] Guid sessionId)
		{
			try
			{
				var list = serviceManager.GetFeature<ITaskPipelineStorage>().GetTaskPipelineExecutionStatusList();

				// The status list from storage is returned as is, with no filtering or paging.
				return Ok(list);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting pipelines execution status: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Gets the execution status of a pipeline
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="pipelineId">The Id of the pipeline to get the status for</param>
		[Route("pipelines/{pipelineId}/status")]
		[ResponseType(typeof(TaskPipelineExecutionStatusData))]
		[UserToken]
		[UserRoles("/information")]
		[HttpGet]
		public IHttpActionResult GetPipelineStatus([FromUri] Guid sessionId, [FromUri] Guid pipelineId)
		{
			try
			{
				var executionStatus = serviceManager.GetFeature<ITaskPipelineStorage>().GetTaskPipelineExecutionStatus(pipelineId);

				// The result is returned with status 200 even when storage returns null for an
				// unknown pipeline id.
				return Ok(executionStatus);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting pipeline execution status: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Gets the warning messages of a pipeline task
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="pipelineId">The Id of the pipeline</param>
		/// <param name="taskId">The Id of the task</param>
		/// <param name="startIndex">The start index for querying the messages</param>
		/// <param name="count">The count of messages to query</param>
		/// <param name="technologyId">A Technology Id to filter the list of messages.</param>
		/// <param name="nativeCode">A native code to filter the list of messages</param>
		[Route("pipelines/{pipelineId}/messages/{taskId}/warnings")]
		[ResponseType(typeof(TaskObjectMessagesData[]))]
		[UserToken]
		[UserRoles("/information")]
		[HttpGet]
		public IHttpActionResult GetTaskWarnings([FromUri] Guid sessionId, [FromUri] Guid pipelineId, [FromUri] string taskId,
												 [FromUri] int startIndex = 0, [FromUri] int count = int.MaxValue,
												 [FromUri] int technologyId = 0, [FromUri] int nativeCode = 0)
		{
			try
			{
				// The argument order here differs from the route parameters: filters come before
				// startIndex and count.
				var data = serviceManager.GetFeature<ITaskPipelineStorage>().GetTaskWarningMessages(pipelineId, taskId, technologyId, nativeCode, startIndex, count);

				return Ok(data);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while pipeline task warnings: {ex}");
				return InternalServerError(ex);
			}
		}

		/// <summary>
		/// Gets the error messages of a pipeline task
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="pipelineId">The Id of the pipeline</param>
		/// <param name="taskId">The Id of the task</param>
		/// <param name="startIndex">The start index for querying the messages</param>
		/// <param name="count">The count of messages to query</param>
		/// <param name="technologyId">A Technology Id to filter the list of messages.</param>
		/// <param name="nativeCode">A native code to filter the list of messages</param>
		[Route("pipelines/{pipelineId}/messages/{taskId}/errors")]
		[ResponseType(typeof(TaskObjectMessagesData[]))]
		[UserToken]
		[UserRoles("/information")]
		[HttpGet]
		public IHttpActionResult GetTaskErrors([FromUri] Guid sessionId, [FromUri] Guid pipelineId, [FromUri] string taskId,
											   [FromUri] int startIndex = 0, [FromUri] int count = int.MaxValue,
											   [FromUri] int technologyId = 0, [FromUri] int nativeCode = 0)
		{
			try
			{
				// The argument order here differs from the route parameters: filters come before
				// startIndex and count.
				var data = serviceManager.GetFeature<ITaskPipelineStorage>().GetTaskErrorMessages(pipelineId, taskId, technologyId, nativeCode, startIndex, count);

				return Ok(data);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while pipeline task errors: {ex}");
				return InternalServerError(ex);
			}
		}
	}
}
