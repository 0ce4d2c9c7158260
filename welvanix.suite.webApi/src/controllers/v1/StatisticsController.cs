/*
 * Answers POST api/v1/statistics by choosing a statistics source from the query's DataSource value
 * and returning what that source computes. The three analysis-result kinds share the analysis
 * result read storage, and documentation uses the documentation read storage. Any other value, or
 * a feature the service manager does not return, ends as a logged 500.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.statistics;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.statistics;
using welvanix.suite.webApi.attributes;
using welvanix.suite.webApi.constants;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.documentation;

namespace welvanix.suite.webApi.controllers.v1
{
	[RoutePrefix("api/v1/statistics")]
	public sealed class StatisticsController : BaseApiController
	{
		/// <summary>
		/// Gets the current statistics
		/// </summary>
		/// <param name="sessionId">A valid SessionId</param>
		/// <param name="queryStatistics">The statistics query parameters</param>
		[Route("")]
		[ResponseType(typeof(StatisticsData))]
		[UserToken]
		[UserRoles("/statistics")]
		[HttpPost]
		public IHttpActionResult GetStatistics([FromUri] Guid sessionId, [FromBody] QueryStatisticsData queryStatistics)
		{
			try
			{
				IStatisticsSource source = null;
				// An integer DataSource outside the enum matches no case and leaves source null,
				// and a null body throws here; both end in the catch below.
				switch ((StatisticsDataSource)queryStatistics.DataSource)
				{
					case StatisticsDataSource.AnalysisResults:
					case StatisticsDataSource.AnalysisResultTags:
					case StatisticsDataSource.AnalysisResultChecks:
						source = serviceManager.GetFeature<IAnalysisResultReadStorage>();
						break;
					case StatisticsDataSource.Documentation:
						source = serviceManager.GetFeature<IDocumentationReadStorage>();
						break;
				}

				// This is reached both for an unknown data source and for a known one whose
				// storage feature is unavailable; the thrown exception is caught below and
				// returned as 500.
				if (source == null)
				{
					throw new NotImplementedException($"Data source {queryStatistics.DataSource} is not implemented!");
				}

				var result = source.GetStatistics(queryStatistics);
				return Ok(result);
			}
			catch (Exception ex)
			{
				serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting statistics: {ex}");
				return InternalServerError(ex);
			}
		}
	}
}
