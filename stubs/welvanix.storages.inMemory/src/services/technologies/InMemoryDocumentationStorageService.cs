// Stand-in for SQL Server: the user comments and the documentation of modify results in memory, in place of 028's
// MsSqlDocumentationStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.statistics;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.statistics;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.statistics;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.technologies.core.services.query;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>
    /// User comments, and the result of each modify action as its modification documented it (with the action itself,
    /// taken from the modification). Statistics are counted from the results when asked for. Queries run through the
    /// project's InMemoryCommentQueryProcessor and InMemoryDocumentationQueryProcessor.
    /// </summary>
    public sealed class InMemoryDocumentationStorageService : InMemoryStorageService, IDocumentationReadStorage, IDocumentationWriteStorage
    {
        private readonly Dictionary<long, CommentData> comments = new Dictionary<long, CommentData>();
        private readonly List<ModifyDocumentationData> documentations = new List<ModifyDocumentationData>();
        private readonly InMemoryModificationStorageService modificationStorage;

        public InMemoryDocumentationStorageService(InMemoryModificationStorageService modificationStorage) => this.modificationStorage = modificationStorage;

        protected override string[] ServiceNames { get; } = { "welvanix.technologies.documentationReadStorage", "welvanix.technologies.documentationWriteStorage" };

        public CommentData ReadComment(long commentId)
        {
            lock (access)
                return comments.TryGetValue(commentId, out var comment) ? comment : null;
        }

        /// <summary>The comment the modification's results were documented with; 0 when there is none.</summary>
        public long GetModificationCommentId(int modificationId)
        {
            lock (access)
                return documentations.FirstOrDefault(documentation => documentation.ModificationId == modificationId)?.UserCommentId ?? 0;
        }

        public bool QueryUserComments(StorageQueryData queryData, Guid queryId)
        {
            CommentData[] matching;
            lock (access)
                matching = comments.Values.Where(comment => InMemoryQuery.Matches(new InMemoryCommentQueryProcessor(comment), queryData.Query)).ToArray();
            return ServiceManager.SendStorageQueryResults(queryId, InMemoryQuery.Page(InMemoryQuery.Sort(matching, comment => comment.Timestamp, queryData.Sorting), queryData.Paging));
        }

        /// <summary>The matching documentations of the page asked for, ordered by URI (the only order the MS-SQL storage knows).</summary>
        public bool QueryModifyDocumentations(StorageQueryData queryData, Guid queryId)
        {
            if (queryData.Sorting != null && !new[] { "ChangedObjectUri", "ObjectUri", "ResourceUri" }.Contains(queryData.Sorting.Name))
                throw new NotSupportedException($"The value name '{queryData.Sorting.Name}' is not supported for sorting!");
            ModifyDocumentationData[] matching;
            lock (access)
                matching = documentations.Where(documentation => InMemoryQuery.Matches(new InMemoryDocumentationQueryProcessor(documentation), queryData.Query)).Select(Copy).ToArray();
            return ServiceManager.SendStorageQueryResults(queryId, InMemoryQuery.Page(InMemoryQuery.Sort(matching, documentation => documentation.ModifyResult.ObjectUri, queryData.Sorting), queryData.Paging));
        }

        /// <summary>Counts the modification's results as actions and problems, in total and per entry point and analyzer (result code 0 is success).</summary>
        public ModificationStatisticData GetModificationExecutionStatistic(int modificationId)
        {
            ModifyDocumentationData[] results;
            lock (access)
                results = documentations.Where(documentation => documentation.ModificationId == modificationId).ToArray();
            bool success(ModifyDocumentationData documentation) => documentation.ModifyResult.ResultCode == ModifyResultCodes.Success;
            return new ModificationStatisticData
            {
                SuccessActionCount = results.Count(success), ErrorActionCount = results.Count(result => !success(result)),
                SuccessProblemCount = results.Count(success), ErrorProblemCount = results.Count(result => !success(result)),
                SystemEntryPointStatistics = results.GroupBy(result => result.ModifyResult.SystemEntryPointId).Select(entryPoint => new ModificationSystemEntryPointStatisticData
                {
                    SystemEntryPointId = entryPoint.Key,
                    SuccessActionCount = entryPoint.Count(success), ErrorActionCount = entryPoint.Count(result => !success(result)),
                    SuccessProblemCount = entryPoint.Count(success), ErrorProblemCount = entryPoint.Count(result => !success(result)),
                    AnalyzerResultCodeStatistics = entryPoint.Where(result => !string.IsNullOrEmpty(result.ModifyAction?.SourceAnalyzer)).GroupBy(result => result.ModifyAction.SourceAnalyzer)
                        .ToDictionary(analyzer => analyzer.Key, analyzer => analyzer.GroupBy(result => result.ModifyResult.ResultCode).Select(code => new ModificationResultCodeStatisticData
                        {
                            ResultCode = code.Key, ResultCount = code.Count(),
                            ResultMessage = ModifyResultCodes.ResultCodeMessages.TryGetValue(code.Key, out var message) ? message : ModifyResultCodes.ResultCodeMessages[int.MaxValue]
                        }).ToArray())
                }).ToArray()
            };
        }

        /// <summary>
        /// The documented results executed in the query's intervals (the last one ends at its end date), counted per interval, claim,
        /// technology, analyzer and result code through the project's statistics calculator; the claims (filtered by name,
        /// sorted by name or result count, paged) are those of the matching results.
        /// </summary>
        public StatisticsData GetStatistics(QueryStatisticsData queryStatistics)
        {
            var claimCache = ServiceManager.GetFeature<IClaimCache>();
            var analyzerInformationRegistry = ServiceManager.GetFeature<IAnalyzerInformationRegistry>();
            var statisticsCalculator = ServiceManager.GetFeature<IStatisticsCalculator>();
            var intervalDays = Math.Min(182500, queryStatistics.IntervalDays);
            var firstStart = queryStatistics.EndUtcDate.AddDays(-(double)intervalDays * queryStatistics.IntervalCount);
            string claimName(int claimId) => claimCache.GetClaim(claimId)?.AccountReferences?.FirstOrDefault(reference => reference.Type == 0)?.Id ?? string.Empty;
            ModifyDocumentationData[] results;
            lock (access)
                results = documentations.Where(documentation => documentation.ExecutionTime >= firstStart && documentation.ExecutionTime < queryStatistics.EndUtcDate
                    && queryStatistics.ClaimIds?.Contains(documentation.ModifyResult.ClaimId) != false && queryStatistics.TechnologyIds?.Contains(documentation.ModifyResult.TechnologyId) != false
                    && queryStatistics.AnalyzerIds?.Contains(documentation.ModifyAction?.SourceAnalyzer, StringComparer.OrdinalIgnoreCase) != false
                    && queryStatistics.ResultCodes?.Contains(documentation.ModifyResult.ResultCode) != false).ToArray();
            var claims = results.GroupBy(documentation => (documentation.ModifyResult.ClaimId, documentation.ModifyResult.TechnologyId))
                .Where(claim => string.IsNullOrEmpty(queryStatistics.ClaimFilter) || claimName(claim.Key.ClaimId).IndexOf(queryStatistics.ClaimFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            var sorted = queryStatistics.ClaimSorting?.Name == "ModifyResultClaimName"
                ? InMemoryQuery.Sort(claims, claim => claimName(claim.Key.ClaimId), queryStatistics.ClaimSorting)
                : InMemoryQuery.Sort(claims, claim => claim.Count(), queryStatistics.ClaimSorting ?? new SortQueryResultData { Direction = 1 });
            var calculation = statisticsCalculator.StartStatisticsCalculation(queryStatistics, StatisticCalculationModes.Newest, true, resultCode => resultCode == 0);
            foreach (var counter in InMemoryQuery.Page(sorted, queryStatistics.ClaimPaging).SelectMany(claim => claim)
                .GroupBy(documentation => (Interval: (int)((documentation.ExecutionTime - firstStart).TotalDays / intervalDays), documentation.ModifyResult.ClaimId, documentation.ModifyResult.TechnologyId, Analyzer: documentation.ModifyAction?.SourceAnalyzer ?? string.Empty, documentation.ModifyResult.ResultCode)))
                statisticsCalculator.ProcessCounter(calculation, firstStart.AddDays((double)intervalDays * counter.Key.Interval), counter.Key.ClaimId, counter.Key.TechnologyId, counter.Key.Analyzer,
                    counter.Key.ResultCode, analyzerInformationRegistry.GetAnalyzerInformation(counter.Key.Analyzer)?.RiskCategory ?? 100, counter.Count());
            return statisticsCalculator.FinishStatisticsCalculation(calculation, claims.Length);
        }

        public long WriteUserComment(int userId, int commentMediaType, string userComment, DateTime commentTime)
        {
            var comment = new CommentData { CommentId = NextId("technologies.comments"), AuthorUserId = userId, CommentMediaType = commentMediaType, Comment = userComment, Timestamp = commentTime };
            lock (access)
                comments[comment.CommentId] = comment;
            return comment.CommentId;
        }

        /// <summary>A later result of the same modify action replaces the earlier one.</summary>
        public void WriteModifyDocumentation(long userCommentId, string agentHost, DateTime executionTime, ModifyResultData[] modifyResults, bool saveModificationDetails = true)
        {
            var written = modifyResults.Select(result => new ModifyDocumentationData
            {
                ModificationId = result.ModificationId, ModifyResult = Copy(result), ModifyAction = modificationStorage.GetModifyAction(result.ModificationId, result.ModifyActionId),
                UserCommentId = userCommentId, AgentHost = agentHost, ExecutionTime = executionTime
            }).ToArray();
            lock (access)
            {
                documentations.RemoveAll(documentation => written.Any(result => result.ModificationId == documentation.ModificationId && result.ModifyResult.ModifyActionId == documentation.ModifyResult.ModifyActionId));
                documentations.AddRange(written);
            }
        }

        /// <summary>The statistics are counted when asked for, so there is nothing to update.</summary>
        public void UpdateModifyResultStatistics(int finishedModificationId)
        {
        }

        public void DeleteModificationModifyResults(int modificationId)
        {
            lock (access)
                documentations.RemoveAll(documentation => documentation.ModificationId == modificationId);
        }

        /// <summary>Whether the modify action has a documented result without error.</summary>
        internal bool IsFinished(Guid modifyActionId)
        {
            lock (access)
                return documentations.Any(documentation => documentation.ModifyResult.ModifyActionId == modifyActionId && documentation.ModifyResult.IsFinished
                    && !ModifyResultCodes.FatalErrorCodes.Concat(ModifyResultCodes.ErrorCodes).Contains(documentation.ModifyResult.ResultCode));
        }
    }
}
