using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.interfaces.logging;
using welvanix.suite.webApi.attributes;

namespace welvanix.suite.webApi.controllers.v1
{
	[RoutePrefix("api/v1")]
	public sealed class LoggingController : BaseApiController
	{
		/// <summary>
		/// Writes a log message to the central application log
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="logLevel">The log level of the message</param>
		/// <param name="sourceName">The name of the class that called the log method</param>
		/// <param name="message">the log message</param>
		[Route("logging")]
		[ResponseType(typeof(bool))]
		[UserToken]
		[UserRoles("/logging")]
		[HttpPut]
		public IHttpActionResult WriteLog([FromUri] Guid sessionId, [FromUri] int logLevel, [FromUri] string sourceName, [FromBody] string message)
		{
			try
			{
				var logger = serviceManager.GetFeature<ILogger>();
				// Without a logger the message cannot be written, so the call fails with 500
				// rather than reporting success.
				if (logger != null)
				{
					switch ((LogLevel)logLevel)
					{
						case LogLevel.Error:
							logger.Error(sourceName, message);
							break;
						case LogLevel.Warning:
							logger.Warning(sourceName, message);
							break;
						case LogLevel.Info:
							logger.Info(sourceName, message);
							break;
						case LogLevel.Debug:
							logger.Debug(sourceName, message);
							break;
						// Unknown level numbers are logged as debug rather than rejected.
						default:
							logger.Debug(sourceName, message);
							break;
					}
				}
				else
				{
					return InternalServerError(new Exception("No logging feature available."));
				}

				return Ok(true);
			}
			catch (Exception ex)
			{
				// Errors here go to the diagnostic log only, since the logger itself may be what
				// failed.
				serviceManager?.LogDiagnostic(GetType().Name, $"Error while writing log: {ex}");
				return InternalServerError(ex);
			}
		}
	}
}
