/*
 * Aggregates counter records into a StatisticsData result through calls that must come in order.
 * StartStatisticsCalculation creates the context object, ProcessCounter only appends each record
 * to its Counters list, and FinishStatisticsCalculation does all counting. Counting waits until
 * the end because records are first sorted newest first, which lets Newest mode keep only the
 * first record per claim, technology and analyzer key in risk-category and analyzer counts.
 * StatisticParts bits decide which parts exist: 1 per-claim statistics, 2 result codes, 4 risk
 * categories, 8 intervals, 16 analyzer counters, 32 claim statistic objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.statistics;
using welvanix.core.framework.data.statistics;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.statistics;

// ReSharper disable RedundantNameQualifier

namespace welvanix.core.framework.services.statistics
{
    /// <inheritdoc cref="IStatisticsCalculator" />
    public sealed class StatisticsCalculatorService : Service, IStatisticsCalculator
    {
        /// <inheritdoc />
        public object StartStatisticsCalculation(QueryStatisticsData queryStatistics, StatisticCalculationModes statisticCalculationMode,
            bool hasResultCodes, Func<int, bool> isSuccessResultCode)
        {
            // The context is returned as a plain object and every later call casts it back, so
            // only an object from this method may be passed in.
            var context = new StatisticsCalculationContextData
            {
                Counters = new List<StatisticCounterData>(),
                QueryStatistics = queryStatistics,
                StatisticCalculationMode = statisticCalculationMode,
                HasResultCodes = hasResultCodes,
                SuccessResultCode = isSuccessResultCode,
                ClaimsStatistics = (queryStatistics.StatisticParts & 1) == 0
                    ? null
                    : new Dictionary<long, ClaimStatisticData>()
            };
            return context;
        }

        /// <inheritdoc />
        public void ProcessCounter(object context, DateTime intervalStartDate,
            int claimId, int technologyId, string analyzerId, int resultCode, int riskCategory,
            int count)
        {
            var calculationContext = (StatisticsCalculationContextData)context;
            calculationContext.Counters.Add(new StatisticCounterData
            {
                IntervalStartDate = intervalStartDate,
                ClaimId = claimId,
                TechnologyId = technologyId,
                AnalyzerId = analyzerId,
                ResultCode = resultCode,
                RiskCategory = riskCategory,
                Count = count
            });
        }

        /// <inheritdoc />
        public StatisticsData FinishStatisticsCalculation(object context, int totalClaimCount)
        {
            // A second call on the same context adds the counters again into the claim statistics
            // and filter sets the context keeps.
            var calculationContext = (StatisticsCalculationContextData)context;

            // Totals start at zero and each optional dictionary is created only when its
            // StatisticParts bit is set; a null dictionary makes the matching process helper do
            // nothing.
            var result = new StatisticsData
            {
                FirstClaimIndex = calculationContext.QueryStatistics.ClaimPaging?.StartIndex ?? 0,
                TotalClaimCount = totalClaimCount,
                TotalSucceededCounter = 0,
                TotalFailedCounter = 0,

                SummarizedStatistics = createClaimStatistic(
                    calculationContext.QueryStatistics.StatisticParts, 0, 0),

                ResultCodeCounters = (calculationContext.QueryStatistics.StatisticParts & 2) == 0
                    ? null
                    : new Dictionary<int, long>(),
                RiskCategoryCounters = (calculationContext.QueryStatistics.StatisticParts & 4) == 0
                    ? null
                    : new Dictionary<int, long>(),
                AnalyzerCounters = (calculationContext.QueryStatistics.StatisticParts & 16) == 0
                    ? null
                    : new Dictionary<string, long>()
            };

            // Order counters by descending interval dates.
            calculationContext.Counters.Sort((c1, c2) => c2.IntervalStartDate.Ticks.CompareTo(c1.IntervalStartDate.Ticks));

            // Separate sets are needed for risk categories and analyzers because each helper adds
            // the key itself; with a shared set the second helper would find the key present and,
            // in Newest mode, skip the record.
            var summarizedClaimAnalyzerIds = new HashSet<string>();
            var summarizedAnalyzerClaimAnalyzerIds = new HashSet<string>();
            foreach (var counter in calculationContext.Counters)
            {
                // result code counters

                // ReSharper disable once InvertIf
                if (calculationContext.HasResultCodes)
                {
                    // Totals and result-code counts take every record regardless of the
                    // calculation mode; only risk-category and analyzer counts are filtered.
                    processTotalResultCounter(calculationContext, result, counter);

                    processResultCodeCounter(result.ResultCodeCounters, counter);
                }

                // claim statistic counters

                processClaimStatisticCounter(calculationContext, result.SummarizedStatistics, counter);

                // risk category counters

                processRiskCategoryCounter(calculationContext, summarizedClaimAnalyzerIds, result.RiskCategoryCounters, counter);

                // analyzer counters

                processAnalyzerCounter(calculationContext, summarizedAnalyzerClaimAnalyzerIds, result.AnalyzerCounters, counter);

                // claims statistic

                var claimId = (long)counter.TechnologyId << 32 | (uint)counter.ClaimId;
                // ReSharper disable once InvertIf
                if (claimId > 0 && calculationContext.ClaimsStatistics != null)
                {
                    // ReSharper disable once MergeConditionalExpression
                    var claimStatistic = calculationContext.ClaimsStatistics.TryGetValue(claimId, out var cs)
                        ? cs
                        : calculationContext.ClaimsStatistics.GetOrAdd(claimId,
                            _ => createClaimStatistic(calculationContext.QueryStatistics.StatisticParts, counter.ClaimId,
                                counter.TechnologyId));

                    // The per-claim statistic is keyed by technology id in the upper 32 bits and
                    // claim id in the lower 32 bits, for example technology 2 and claim 5 give
                    // 8589934597; a key of zero or below, such as both ids zero, gets no per-claim
                    // statistic. When bit 32 is clear the factory returns null and this call does
                    // nothing.
                    processClaimStatisticCounter(calculationContext, claimStatistic, counter);
                }
            }

            // re-order intervals
            sortClaimStatisticIntervals(result.SummarizedStatistics);

            // detailed claim statistics

            if (calculationContext.ClaimsStatistics != null)
            {
                // Holds one entry per distinct claim key, in the order the dictionary enumerates
                // them; entries are null when bit 32 is clear, which sortClaimStatisticIntervals
                // skips.
                result.ClaimsStatistics = calculationContext.ClaimsStatistics.Values.ToArray();

                foreach (var claimStatistic in result.ClaimsStatistics)
                    sortClaimStatisticIntervals(claimStatistic);
            }

            return result;
        }



        #region Helpers

        /// <summary>
        /// Returns null unless bit 32 is set, which turns off every per-claim helper for that
        /// statistic. Interval arrays start empty and grow as new start dates appear; per-analyzer
        /// intervals need both bits 8 and 16.
        /// </summary>
        private ClaimStatisticData createClaimStatistic(int statisticParts, int claimId, int technologyId)
        {
            if ((statisticParts & 32) == 0)
                return null;

            return new ClaimStatisticData
            {
                ClaimId = claimId,
                TechnologyId = technologyId,
                IntervalStatistics = (statisticParts & 8) == 0
                    ? null
                    : Array.Empty<IntervalStatisticData>(),
                AnalyzerIntervalStatistics =
                    (statisticParts & 8) == 0
                    || (statisticParts & 16) == 0
                        ? null
                        : new Dictionary<string, IntervalStatisticData[]>(),
                AnalyzerCounters = (statisticParts & 16) == 0
                    ? null
                    : new Dictionary<string, long>(),
                ResultCodeCounters = (statisticParts & 2) == 0
                    ? null
                    : new Dictionary<int, long>(),
                RiskCategoryCounters = (statisticParts & 4) == 0
                    ? null
                    : new Dictionary<int, long>()
            };
        }

        /// <summary>
        /// Works on both the overall result and a claim statistic through the shared
        /// IStatisticTotalCounters interface; a result code counts as failed whenever the caller's
        /// predicate returns false.
        /// </summary>
        private void processTotalResultCounter(StatisticsCalculationContextData context,
            IStatisticTotalCounters totalCounter, StatisticCounterData counter)
        {
            if (context.SuccessResultCode(counter.ResultCode))
                totalCounter.TotalSucceededCounter += counter.Count;
            else
                totalCounter.TotalFailedCounter += counter.Count;
        }

        /// <summary>
        /// Applies one record to one claim statistic at claim level, to its combined intervals and
        /// to its analyzer's intervals. The filter sets live in the context keyed by the statistic
        /// instance, so Newest mode keeps one record per key within each claim statistic separately
        /// from the summary.
        /// </summary>
        private void processClaimStatisticCounter(StatisticsCalculationContextData context,
            ClaimStatisticData claimStatistic, StatisticCounterData counter)
        {
            if (claimStatistic == null)
                return;

            // total result codes, result code counters

            // ReSharper disable once InvertIf
            if (context.HasResultCodes)
            {
                processTotalResultCounter(context, claimStatistic, counter);
                processResultCodeCounter(claimStatistic.ResultCodeCounters, counter);
            }

            // risk category filter per claim ID

            if (!context.ClaimRiskClaimAnalyzerIds.TryGetValue(claimStatistic, out var riskCategoryClaimAnalyzerIds))
            {
                riskCategoryClaimAnalyzerIds = new HashSet<string>();
                context.ClaimRiskClaimAnalyzerIds.Add(claimStatistic, riskCategoryClaimAnalyzerIds);
            }

            processRiskCategoryCounter(context, riskCategoryClaimAnalyzerIds,
                claimStatistic.RiskCategoryCounters, counter);

            // analyzer filter per claim ID

            if (!context.ClaimAnalyzerClaimAnalyzerIds.TryGetValue(claimStatistic, out var analyzerClaimAnalyzerIds))
            {
                analyzerClaimAnalyzerIds = new HashSet<string>();
                context.ClaimAnalyzerClaimAnalyzerIds.Add(claimStatistic, analyzerClaimAnalyzerIds);
            }

            processAnalyzerCounter(context, analyzerClaimAnalyzerIds, claimStatistic.AnalyzerCounters, counter);

            // intervals

            var intervalStatistics = claimStatistic.IntervalStatistics;
            // processIntervalStatistic returns true only when it appended a new interval, the case
            // in which the array reference was reassigned and must be stored back.
            if (processIntervalStatistic(context, ref intervalStatistics, counter))
                claimStatistic.IntervalStatistics = intervalStatistics;

            intervalStatistics = null;
            // The comparison with false holds only when the dictionary exists and has no entry for
            // this analyzer; a null dictionary yields null and skips the insert.
            if (claimStatistic.AnalyzerIntervalStatistics?.TryGetValue(counter.AnalyzerId, out intervalStatistics) == false)
            {
                intervalStatistics = Array.Empty<IntervalStatisticData>();
                claimStatistic.AnalyzerIntervalStatistics.Add(counter.AnalyzerId, intervalStatistics);
            }

            if (claimStatistic.AnalyzerIntervalStatistics != null
                && processIntervalStatistic(context, ref intervalStatistics, counter))
            {
                claimStatistic.AnalyzerIntervalStatistics[counter.AnalyzerId] = intervalStatistics;
            }
        }

        /// <summary>
        /// Sums Count per result code; a null dictionary means result codes were not requested.
        /// </summary>
        private void processResultCodeCounter(Dictionary<int, long> resultCodeCounters, StatisticCounterData counter)
        {
            if (resultCodeCounters == null)
                return;

            if (resultCodeCounters.TryGetValue(counter.ResultCode, out var resultCodeCounter))
                resultCodeCounters[counter.ResultCode] = resultCodeCounter + counter.Count;
            else
                resultCodeCounters[counter.ResultCode] = counter.Count;
        }

        /// <summary>
        /// In Newest mode only the first record seen per claim, technology and analyzer key is
        /// counted, and because records are sorted newest first that is the newest one. In other
        /// modes every record counts, though its key is still added to the set. Example in Newest
        /// mode: two records for one key with counts 3 (newer) and 5 give 3.
        /// </summary>
        private void processRiskCategoryCounter(StatisticsCalculationContextData context,
            HashSet<string> addedClaimAnalyzerIds, Dictionary<int, long> riskCategoryCounters,
            StatisticCounterData counter)
        {
            if (riskCategoryCounters == null
                || !addedClaimAnalyzerIds.Add(getClaimAnalyzerKey(counter))
                && context.StatisticCalculationMode == StatisticCalculationModes.Newest)
            {
                return;
            }

            if (riskCategoryCounters.TryGetValue(counter.RiskCategory, out var riskCategoryCounter))
                riskCategoryCounters[counter.RiskCategory] = riskCategoryCounter + counter.Count;
            else
                riskCategoryCounters[counter.RiskCategory] = counter.Count;
        }

        /// <summary>
        /// Filters the same way as processRiskCategoryCounter but sums Count per analyzer id; it
        /// must be given its own set.
        /// </summary>
        private void processAnalyzerCounter(StatisticsCalculationContextData context,
            HashSet<string> addedClaimAnalyzerIds, Dictionary<string, long> analyzerCounters,
            StatisticCounterData counter)
        {
            if (analyzerCounters == null
                || !addedClaimAnalyzerIds.Add(getClaimAnalyzerKey(counter))
                && context.StatisticCalculationMode == StatisticCalculationModes.Newest)
            {
                return;
            }

            if (analyzerCounters.TryGetValue(counter.AnalyzerId, out var analyzerCounter))
                analyzerCounters[counter.AnalyzerId] = analyzerCounter + counter.Count;
            else
                analyzerCounters[counter.AnalyzerId] = counter.Count;
        }

        /// <summary>
        /// Finds the interval with the record's start date by a linear search, and when none exists
        /// creates and appends one with its own filter set in the context. Risk categories in an
        /// interval follow the mode filter, while result codes and the succeeded and failed counts
        /// take every record. A null array means intervals are off and nothing is counted.
        /// </summary>
        private bool processIntervalStatistic(StatisticsCalculationContextData context,
            ref IntervalStatisticData[] intervalStatistics, StatisticCounterData counter)
        {
            if (intervalStatistics == null)
                return false;

            var interval = intervalStatistics.FirstOrDefault(i => i.Start == counter.IntervalStartDate);
            var intervalAdded = interval == null;
            if (interval == null)
            {
                interval = new IntervalStatisticData
                {
                    Start = counter.IntervalStartDate,
                    DurationDays = context.QueryStatistics.IntervalDays,
                    ResultCodeCounters = (context.QueryStatistics.StatisticParts & 2) == 0
                        ? null
                        : new Dictionary<int, long>(),
                    RiskCategoryCounters =
                        (context.QueryStatistics.StatisticParts & 4) == 0
                            ? null
                            : new Dictionary<int, long>()
                };
                // The Add extension on the array reassigns the ref parameter; the true return
                // tells the caller to store the new reference.
                intervalStatistics = intervalStatistics.Add(interval);
                context.IntervalRiskAnalyzerIds[interval] = new HashSet<string>();
            }

            var riskCategoryClaimAnalyzerIds = context.IntervalRiskAnalyzerIds[interval];
            processRiskCategoryCounter(context, riskCategoryClaimAnalyzerIds,
                interval.RiskCategoryCounters, counter);

            if (context.HasResultCodes)
            {
                processResultCodeCounter(interval.ResultCodeCounters, counter);

                if (context.SuccessResultCode(counter.ResultCode))
                    interval.SucceededCounter += counter.Count;
                else
                    interval.FailedCounter += counter.Count;
            }

            return intervalAdded;
        }

        /// <summary>
        /// Slash-joined key of claim id, technology id and analyzer id, used by the Newest-mode
        /// filter sets.
        /// </summary>
        private string getClaimAnalyzerKey(StatisticCounterData counter) =>
            $"{counter.ClaimId}/{counter.TechnologyId}/{counter.AnalyzerId}";

        /// <summary>
        /// Records were processed newest first, so intervals were appended in descending date
        /// order; this sorts each array ascending by start, for example starts on days 3, 2, 1
        /// become 1, 2, 3.
        /// </summary>
        private void sortClaimStatisticIntervals(ClaimStatisticData claimStatistic)
        {
            if (claimStatistic == null)
                return;

            if (claimStatistic.AnalyzerIntervalStatistics != null)
            {
                foreach (var analyzerIntervals in claimStatistic.AnalyzerIntervalStatistics)
                    Array.Sort(analyzerIntervals.Value, (i1, i2) => i1.Start.CompareTo(i2.Start));
            }

            // sort the combined intervals of all analyzers for the claim ID
            if (claimStatistic.IntervalStatistics != null)
                Array.Sort(claimStatistic.IntervalStatistics, (i1, i2) => i1.Start.CompareTo(i2.Start));
        }

        #endregion
    }
}
