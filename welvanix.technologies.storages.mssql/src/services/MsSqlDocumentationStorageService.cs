/*
 * Reads and writes user comments, modification documentation and modify result statistics in SQL
 * Server, each through a named database command. The two list queries work the same way. They
 * build an ORDER BY fragment and turn the query into a WHERE fragment. Then they run the command
 * and map its rows. The list goes to a low-priority thread-pool task that streams it in chunks of
 * 100 to a queue named by the query id. The execution statistic folds rows into totals and
 * per-system-entry-point groups, while GetStatistics feeds rows to the injected statistics
 * calculator.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.statistics;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.statistics;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.statistics;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services.threads;
using welvanix.core.storages.mssql.extensions;
using welvanix.core.storages.mssql.services;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.technologies.storages.mssql.data;
using welvanix.technologies.storages.mssql.query;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace welvanix.technologies.storages.mssql.services
{
	/// <summary>
	/// This class implements the Microsoft SQL Server modify action result storage service.
	/// </summary>
	public sealed class MsSqlDocumentationStorageService : MsSqlModifyActionTechnologyStorageService, IDocumentationReadStorage, IDocumentationWriteStorage
	{
		/// <summary>
		/// Maps analyzer id strings to internal integer ids; GetStatistics uses it in both
		/// directions, to build the analyzer filter and to turn row ids back into strings.
		/// </summary>
		[InjectedService(welvanix.core.framework.constants.services.RunLevel.Startup)]
		IAnalyzerStorage analyzerStorage;

		/// <summary>
		/// Accumulates the counters that GetStatistics reads from the statistics rows and builds
		/// the final statistics from them.
		/// </summary>
		[InjectedService(welvanix.core.framework.constants.services.RunLevel.Load)]
		IStatisticsCalculator statisticsCalculator;

		/// <summary>
		/// Supplies each analyzer's risk category in GetStatistics; when it has no information for
		/// an analyzer, 100 is used instead.
		/// </summary>
		[InjectedService(welvanix.core.framework.constants.services.RunLevel.Run)]
		IAnalyzerInformationRegistry analyzerInformationRegistry;

		[InjectedService(welvanix.core.framework.constants.services.RunLevel.Load)]
		IApplicationConfiguration applicationConfiguration;

		#region Interface IDocumentationReadStorage

		/// <summary>
		/// <see cref="IDocumentationReadStorage.ReadComment(long)"/>
		/// </summary>
		public CommentData ReadComment(long commentId)
		{
			using (DataSet storedResult = dataBaseCommandExecution.QueryCommand("technologies.getUserComment", new Dictionary<string, object> {
				["@CommentId"] = commentId
			}, 0))
			{
				// Exactly one table with exactly one row is required, so no match and duplicate
				// matches both return null.
				if ((storedResult.Tables.Count == 1) && (storedResult.Tables[0].Rows.Count == 1))
				{
					DataRow dataReader = storedResult.Tables[0].Rows[0];
					return getComment(dataReader);
				}
				else
					return null;
			}
		}

		/// <summary>
		/// <see cref="IDocumentationReadStorage.GetModificationCommentId(int)"/>
		/// </summary>
		public long GetModificationCommentId(int modificationId)
		{
			using (DataSet storedResult = dataBaseCommandExecution.QueryCommand("technologies.getModificationCommentId", new Dictionary<string, object> {
				["@ModificationId"] = modificationId
			}, 0))
			{
				// The row must also have exactly one column; in every other case 0 is returned, so
				// callers see 0 when no comment id is stored.
				if ((storedResult.Tables.Count == 1) && (storedResult.Tables[0].Rows.Count == 1)
					&& (storedResult.Tables[0].Rows[0].ItemArray.Length == 1))
				{
					return (long)storedResult.Tables[0].Rows[0][0];
				}
				else
					return 0;
			}
		}

		/// <summary>
		/// <see cref="IDocumentationReadStorage.QueryUserComments(StorageQueryData, Guid)"/>
		/// </summary>
		public bool QueryUserComments(StorageQueryData queryData, Guid queryId)
		{
			try
			{
				// Without any sorting the newest comments come first.
				var orderBy = "[_comment_time] DESC";
				if (queryData.Sorting != null)
				{
					// Only "CommentTime" is accepted; any other name throws NotSupportedException,
					// which the catch below logs before the method returns false.
					switch (queryData.Sorting.Name)
					{
						case "CommentTime":
							orderBy = "[_comment_time]";
							break;
						default:
							throw new NotSupportedException($"The value name '{queryData.Sorting.Name}' is not supported for sorting!");
					}
					// Direction 1 means descending and any other value ascending, so a request for
					// "CommentTime" with direction 0 gives "[_comment_time] ASC".
					orderBy += (queryData.Sorting.Direction == 1) ? " DESC" : " ASC";
				}

				var queryProcessor = new MsSqlUserCommentQueryProcessor();
				// The cast expects this processor to return its own result type; its Where text
				// fills the $$WHERE$$ entry below.
				var queryResult = (MsSqlUserCommentQueryResult)queryProcessor.ProcessQuery(queryData.Query);

				List<CommentData> comments = new List<CommentData>();
				// Missing paging starts at index 0 and asks for Int32.MaxValue rows, and Math.Max
				// raises any count below 1 to 1, so a count of 0 still requests one row.
				using (DataSet storedResult = dataBaseCommandExecution.QueryCommand("technologies.queryUserComments", new Dictionary<string, object> {
					["@FirstIndex"] = queryData.Paging?.StartIndex ?? 0,
					["@Count"] = Math.Max(queryData.Paging?.Count ?? Int32.MaxValue, 1),
					["$$WHERE$$"] = queryResult.Where,
					["$$ORDER_BY$$"] = orderBy
				}, 0))
				{
					// Only the first table of the result is read; each row becomes one comment
					// through getComment.
					foreach (DataRow row in storedResult.Tables[0].Rows)
					{
						comments.Add(getComment(row));
					}
				}
				// With no rows nothing is streamed and false is returned, so false means either no
				// match or a logged error.
				if (comments.Count > 0)
				{
					// comments can be large and can be many, so send them in smaller steps...
					threadPool.QueueUserWorkItem((List<CommentData> comments) =>
					{
						// The queue is named by the query id so that the caller who passed queryId
						// can read the results it asked for.
						using (var stream = new QueueSenderStream<CommentData>(ServiceManager, queryId.ToString(), 5))
						{
							var buffer = new CommentData[100];
							// With 250 items the loop writes 100 and then 100 more; at index 200
							// the buffer is replaced by one of length 50, so the last write
							// carries no entries left over from the earlier chunk.
							for (int index = 0; index < comments.Count; index += buffer.Length)
							{
								if (index + buffer.Length > comments.Count)
									buffer = new CommentData[comments.Count - index];
								comments.CopyTo(index, buffer, 0, buffer.Length);
								stream.Write(buffer);
							}
						}
					}, comments, ThreadPoolService.Priority.Low);
					// True is returned once the work item is queued, before any chunk has been
					// written to the stream.
					return true;
				}
			}
			catch (Exception exception)
			{
				LogError(exception.ToString());
			}
			return false;
		}

		/// <summary>
		/// <see cref="IDocumentationReadStorage.QueryModifyDocumentations(StorageQueryData, Guid)"/>
		/// </summary>
		public bool QueryModifyDocumentations(StorageQueryData queryData, Guid queryId)
		{
			try
			{
				// Without any sorting the results are ordered by resource URI, ascending.
				var orderBy = "RU.[_uri] ASC";
				if (queryData.Sorting != null)
				{
					switch (queryData.Sorting.Name)
					{
						// All three sort names sort on the same URI column; direction is applied
						// as in QueryUserComments.
						case "ChangedObjectUri":
						case "ObjectUri":
						case "ResourceUri":
							orderBy = "RU.[_uri]";
							break;
						default:
							throw new NotSupportedException($"The value name '{queryData.Sorting.Name}' is not supported for sorting!");
					}
					orderBy += (queryData.Sorting.Direction == 1) ? " DESC" : " ASC";
				}

				var queryProcessor = new MsSqlModifyResultQueryProcessor();
				var queryResult = (MsSqlModifyResultQueryResult)queryProcessor.ProcessQuery(queryData.Query);

				List<ModifyDocumentationData> comments = new List<ModifyDocumentationData>();
				using (DataSet storedResult = dataBaseCommandExecution.QueryCommand("technologies.queryModifyActionResults", new Dictionary<string, object> {
					["@FirstIndex"] = queryData.Paging?.StartIndex ?? 0,
					["@Count"] = Math.Max(queryData.Paging?.Count ?? Int32.MaxValue, 1),
					["$$WHERE$$"] = queryResult.Where,
					["$$ORDER_BY$$"] = orderBy
				}, 0))
				{
					// Tables 1 to 4 are joined into modify actions keyed by ModifyActionId.
					// Duplicate ids make ToDictionary throw, and a result row whose action is
					// missing throws at the lookup below; both errors are caught and logged, and
					// false is returned.
					var modifyActions = GetModifyActions(storedResult.Tables[1].Rows, storedResult.Tables[2].Rows, storedResult.Tables[3].Rows, storedResult.Tables[4].Rows)
						.ToDictionary((ma) => ma.ModifyActionId, (ma) => ma);
					foreach (DataRow row in storedResult.Tables[0].Rows)
					{
						var modifyActionId = (Guid)row["_modify_action_id"];
						// The result variables column holds a serialized dictionary, which is
						// deserialized here for each row.
						var modifyResult = new ModifyResultData {
							ModificationId = (int)row["_modification_id"],
							ModifyActionId = modifyActionId,
							SystemEntryPointId = (int)row["_system_entry_point_id"],
							ObjectUri = this.CastValue<string>(row["_uri"]),
							IsFinished = (bool)row["_is_finished"],
							ResultCode = (int)row["_result_code"],
							NativeErrorCode = (int)row["_native_error_code"],
							NativeErrorMessage = this.CastValue<string>(row["_native_error_message"]),
							ResultVariables = objectSerializer.Deserialize<Dictionary<string, object>>(this.CastValue<string>(row["_result_variables"]), true)
						};
						// Each row gives one documentation entry that pairs the comment id,
						// execution time and host with the shared action and the row's own result.
						var docData = new ModifyDocumentationData {
							ModificationId = modifyResult.ModificationId,
							UserCommentId = (long)row["_user_comment_id"],
							ExecutionTime = GetUtcTime(row["_execution_time"]),
							AgentHost = this.CastValue<string>(row["_execution_host"]),
							ModifyAction = modifyActions[modifyActionId],
							ModifyResult = modifyResult
						};
						comments.Add(docData);
					}
				}
				if (comments.Count > 0)
				{
					// comments can be large and can be many, so send them in smaller steps...
					threadPool.QueueUserWorkItem((List<ModifyDocumentationData> comments) => {
						using (var stream = new QueueSenderStream<ModifyDocumentationData>(ServiceManager, queryId.ToString(), 5))
						{
							var buffer = new ModifyDocumentationData[100];
							for (int index = 0; index < comments.Count; index += buffer.Length)
							{
								if (index + buffer.Length > comments.Count)
									buffer = new ModifyDocumentationData[comments.Count - index];
								comments.CopyTo(index, buffer, 0, buffer.Length);
								stream.Write(buffer);
							}
						}
					}, comments, ThreadPoolService.Priority.Low);
					return true;
				}
			}
			catch (Exception exception)
			{
				LogError(exception.ToString());
			}
			return false;
		}

		/// <summary>
		/// <see cref="IDocumentationReadStorage.GetModificationExecutionStatistic(int)"/>
		/// </summary>
		public ModificationStatisticData GetModificationExecutionStatistic(int modificationId)
		{
			using (DataSet storedResult = dataBaseCommandExecution.QueryCommand("technologies.getModificationExecutionStatistic", new Dictionary<string, object> {
				["@ModificationId"] = modificationId
			}, 0))
			{
				// Entry point 0 adds only action counts to the totals. Every other entry point
				// adds problem counts to the totals and keeps its own group, which holds its
				// counts and per-analyzer result code counts.
				var stats = new ModificationStatisticData();
				var systemEntryPointStats = new List<ModificationSystemEntryPointStatisticData>();

				// Rows are grouped while they are read, so they must arrive ordered by entry
				// point; an id that appears again after another id opens a second group for it.
				int currentSystemEntryPoint = -1;
				ModificationSystemEntryPointStatisticData systemEntryPointStat = null;
				var analyzerResultCodeStat = new Dictionary<string, Dictionary<int, int>>();
				foreach (DataRow resultRow in storedResult.Tables[0].Rows)
				{
					var resultCode = (int)resultRow["_result_code"];
					var problemCount = (int)resultRow["_problem_count"];
					var actionCount = (int)resultRow["_modify_action_count"];
					var analyzerId = this.CastValue<string>(resultRow["_analyzer_id"]);
					var systemEntryPointId = (int)resultRow["_system_entry_point_id"];
					// For entry point 0 no group and no analyzer counts are made.
					if (systemEntryPointId == 0)
					{
						if (resultCode == 0)
							stats.SuccessActionCount += actionCount;
						else
							stats.ErrorActionCount += actionCount;
					}
					else
					{
						// A different id finishes the previous group: its analyzer counts are
						// copied into arrays before the shared dictionary is reused.
						if ((systemEntryPointStat == null) || (currentSystemEntryPoint != systemEntryPointId))
						{
							// new system entry point
							if (systemEntryPointStat != null)
							{
								systemEntryPointStat.AnalyzerResultCodeStatistics = analyzerResultCodeStat.ToDictionary(
									kvp => kvp.Key,
									kvp => kvp.Value.Select(arc => new ModificationResultCodeStatisticData {
										ResultCode = arc.Key,
										ResultMessage = (ModifyResultCodes.ResultCodeMessages.TryGetValue(arc.Key, out welvanix.core.framework.data.localization.LanguageStringData resultMessage) ? resultMessage : ModifyResultCodes.ResultCodeMessages[Int32.MaxValue]),
										ResultCount = arc.Value
									}).ToArray());
								systemEntryPointStats.Add(systemEntryPointStat);
							}

							systemEntryPointStat = new ModificationSystemEntryPointStatisticData {
								SystemEntryPointId = systemEntryPointId
							};

							// Clearing here does not touch the group just finished, because
							// ToDictionary already copied its counts into new arrays.
							analyzerResultCodeStat.Clear();
						}
						if (resultCode == 0)
							stats.SuccessProblemCount += problemCount;
						else
							stats.ErrorProblemCount += problemCount;
						// Rows without an analyzer id add to the problem and action counts but to
						// no analyzer entry.
						if (String.IsNullOrEmpty(analyzerId) == false)
						{
							if (analyzerResultCodeStat.TryGetValue(analyzerId, out Dictionary<int, int> codesCounter) == false)
							{
								codesCounter = new Dictionary<int, int>();
								analyzerResultCodeStat.Add(analyzerId, codesCounter);
							}
							// Action counts are summed per analyzer and code; two rows for
							// analyzer A with code 3 and 2 and 5 actions give A: {3: 7}.
							if (codesCounter.ContainsKey(resultCode))
								codesCounter[resultCode] += actionCount;
							else
								codesCounter[resultCode] = actionCount;
						}

						// The group gets the same split by success as the totals, but both problem
						// and action counts are added to it.
						if (resultCode == 0)
						{ 
							systemEntryPointStat.SuccessProblemCount += problemCount;
							systemEntryPointStat.SuccessActionCount += actionCount;
						}
						else
						{
							systemEntryPointStat.ErrorProblemCount += problemCount;
							systemEntryPointStat.ErrorActionCount += actionCount;
						}
					}
				}

				// The last entry point is added like earlier ones, even when it has no analyzer
				// counts.
				if (systemEntryPointStat != null)
				{
					systemEntryPointStat.AnalyzerResultCodeStatistics = analyzerResultCodeStat.ToDictionary(
						kvp => kvp.Key,
						kvp => kvp.Value.Select(arc => new ModificationResultCodeStatisticData {
							ResultCode = arc.Key,
							ResultMessage = (ModifyResultCodes.ResultCodeMessages.TryGetValue(arc.Key, out welvanix.core.framework.data.localization.LanguageStringData resultMessage) ? resultMessage : ModifyResultCodes.ResultCodeMessages[Int32.MaxValue]),
							ResultCount = arc.Value
						}).ToArray());
					systemEntryPointStats.Add(systemEntryPointStat);
				}
				// When every row has entry point 0, or there are no rows, the list stays empty.
				stats.SystemEntryPointStatistics = systemEntryPointStats.ToArray();
				return stats;
			}
		}

		/// <summary>
		/// <see cref="IStatisticsSource.GetStatistics(QueryStatisticsData)"/>
		/// </summary>
		public StatisticsData GetStatistics(QueryStatisticsData queryStatistics)
		{
			// A null filter list sets the matching All flag and passes an empty array.
			// IntervalDays is capped at 182500. Sorting by "ModifyResultClaimName" sends 0 and any
			// other sorting 1, with direction 1 when none is given.
			using (var storedResult = dataBaseCommandExecution.QueryCommand("technologies.queryModifyResultStatistics", new Dictionary<string, object> {
				["@EndDateTime"] = queryStatistics.EndUtcDate.ToSqlDateTime(),
				["@IntervalCount"] = queryStatistics.IntervalCount,
				["@IntervalDays"] = Math.Min(182500, queryStatistics.IntervalDays),
				["@AllClaimIds"] = (queryStatistics.ClaimIds == null),
				["@ClaimIds"] = queryStatistics.ClaimIds ?? Array.Empty<int>(),
				["@ClaimFilter"] = queryStatistics.ClaimFilter ?? String.Empty,
				["@FirstClaimIndex"] = queryStatistics.ClaimPaging?.StartIndex ?? 0,
				["@ClaimCount"] = queryStatistics.ClaimPaging?.Count ?? Int32.MaxValue,
				["@SortBy"] = (queryStatistics.ClaimSorting?.Name == "ModifyResultClaimName") ? 0 : 1,
				["@OrderDirection"] = queryStatistics.ClaimSorting?.Direction ?? 1,
				["@AllTechnologyIds"] = (queryStatistics.TechnologyIds == null),
				["@TechnologyIds"] = queryStatistics.TechnologyIds ?? Array.Empty<int>(),
				["@AllAnalyzerIds"] = (queryStatistics.AnalyzerIds == null),
				["@AnalyzerIds"] = analyzerStorage.GetAnalyzerIds(queryStatistics.AnalyzerIds ?? Array.Empty<string>()).Values.ToArray(),
				["@AllResultCodes"] = (queryStatistics.ResultCodes == null),
				["@ResultCodes"] = queryStatistics.ResultCodes ?? Array.Empty<int>(),
				["@IncludeEmptyIntervals"] = queryStatistics.IncludeEmptyIntervals

			}, 0))
			{
				// get internal IDs to analyzer IDs:
				var analyzerIds = analyzerStorage.GetAnalyzerIds((string[])null).ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
				// The analyzer dictionary built just above maps internal ids back to analyzer
				// strings. Only result code 0 counts as success for the calculator.
				var statisticCounter = statisticsCalculator.StartStatisticsCalculation(queryStatistics, StatisticCalculationModes.Newest, hasResultCodes: true, isSuccessResultCode: ((resultCode) => resultCode == 0));

				// Table 1 holds one counter row per interval, claim, technology, analyzer and
				// result code.
				foreach (DataRow dr in storedResult.Tables[1].Rows)
				{
					// An internal analyzer id that is not in the mapping throws
					// KeyNotFoundException, and no catch is present here.
					var analyzerId = analyzerIds[this.CastValue<int>(dr["_analyzer_id"])];
					statisticsCalculator.ProcessCounter(
						statisticCounter, 
						intervalStartDate: (DateTime)dr["_interval_start_date"], 
						claimId: this.CastValue<int>(dr["_claim_id"]),
						technologyId: this.CastValue<int>(dr["_technology_id"]), 
						analyzerId: analyzerId,
						resultCode: this.CastValue<int>(dr["_result_code"]),
						riskCategory: analyzerInformationRegistry.GetAnalyzerInformation(analyzerId)?.RiskCategory ?? 100,
						count: this.CastValue<int>(dr["_count"])
						);
				}

				// The first cell of table 0 is passed to the calculator along with the counters.
				return statisticsCalculator.FinishStatisticsCalculation(statisticCounter, (int)storedResult.Tables[0].Rows[0][0]);
			}
		}

		#endregion

		#region Interface IDocumentationWriteStorage

		/// <summary>
		/// <see cref="IDocumentationWriteStorage.WriteUserComment(int, int, string, DateTime)"/>
		/// </summary>
		public long WriteUserComment(int userId, int commentMediaType, string userComment, DateTime commentTime)
		{
			// The first cell of the first row is taken as the new comment's id, which callers then
			// pass to WriteModifyDocumentation.
			using (DataSet storedResult = dataBaseCommandExecution.QueryCommand("technologies.addUserComment", new Dictionary<string, object> {
				["@UserId"] = userId,
				["@MediaType"] = commentMediaType,
				["@UserComment"] = userComment,
				["@CommentTime"] = commentTime
			}, 0))
			{
				return (long)storedResult.Tables[0].Rows[0][0];
			}
		}

		/// <summary>
		/// <see cref="IDocumentationWriteStorage.WriteModifyDocumentation(long, string, DateTime, ModifyResultData[], bool)"/>
		/// </summary>
		public void WriteModifyDocumentation(long userCommentId, string agentHost, DateTime executionTime, ModifyResultData[] modifyResults, bool saveModificationDetails)
		{
			// Each result gets Id equal to its position in the array (0, 1, 2 and so on), plus a
			// hash of its URI. ResultVariables must be a Dictionary<string, object> at runtime,
			// because it is cast before it is serialized.
			var inputData = new List<InputModifyResultData>();
			foreach (var modifyResult in modifyResults)
			{
				inputData.Add(new InputModifyResultData {
					Id = inputData.Count,
					ModificationId = modifyResult.ModificationId,
					ModifyActionId = modifyResult.ModifyActionId,
					SystemEntryPointId = modifyResult.SystemEntryPointId,
					ClaimId = modifyResult.ClaimId,
					TechnologyId = modifyResult.TechnologyId,
					UriHash = hashing.GenerateHash(modifyResult.ObjectUri),
					Uri = modifyResult.ObjectUri,
					IsFinished = modifyResult.IsFinished,
					ResultCode = modifyResult.ResultCode,
					NativeErrorMessage = modifyResult.NativeErrorMessage,
					NativeErrorCode = modifyResult.NativeErrorCode,
					ResultVariables = objectSerializer.Serialize<Dictionary<string, object>>((Dictionary<string, object>)modifyResult.ResultVariables, true)
				});
			}

			// All results go to the database in one command, together with the comment id,
			// execution time and host that they share.
			dataBaseCommandExecution.ExecuteCommand("technologies.addModifyResults", new Dictionary<string, object> {
				["@UserCommentId"] = userCommentId,
				["@ExecutionTime"] = executionTime,
				["@ExecutionHost"] = agentHost,
				["@Results"] = inputData.ToArray(),
				["@SaveModificationDetails"] = saveModificationDetails,
			});
		}

		/// <summary>
		/// <see cref="IDocumentationWriteStorage.UpdateModifyResultStatistics(int)"/>
		/// </summary>
		public void UpdateModifyResultStatistics(int finishedModificationId)
		{
			// Passes the id of a finished modification to the statistics update command; nothing
			// is read back.
			dataBaseCommandExecution.ExecuteCommand("technologies.updateModifyResultStatistics", new Dictionary<string, object> {
				["@ModificationId"] = finishedModificationId,
			});
		}

		/// <summary>
		/// <see cref="IDocumentationWriteStorage.DeleteModificationModifyResults(int)"/>
		/// </summary>
		public void DeleteModificationModifyResults(int modificationId)
		{
			// Removes the stored modify results of the given modification in one command.
			dataBaseCommandExecution.ExecuteCommand("technologies.deleteModificationModifyResults", new Dictionary<string, object> {
				["@ModificationId"] = modificationId,
			});
		}

		#endregion

		/// <summary>
		/// Turns one comment row into CommentData; the comment time goes through GetUtcTime, and
		/// the comment column must hold a string for the cast to work.
		/// </summary>
		private CommentData getComment(DataRow dataRow)
		{
			return new CommentData {
				CommentId = (long)dataRow["_id"],
				AuthorUserId = (int)dataRow["_user_id"],
				CommentMediaType = (int)dataRow["_media_type"],
				Comment = (string)dataRow["_user_comment"],
				Timestamp = GetUtcTime(dataRow["_comment_time"])
			};
		}

		/// <summary>
		/// The one instance is registered under both the read and the write storage names.
		/// </summary>
		protected override string[] ServiceNames { get; } = {
			"welvanix.technologies.documentationReadStorage",
			"welvanix.technologies.documentationWriteStorage"
		};
	}
}
