/*
 * Holds the data one statistics calculation works with: counters, per-claim statistics keyed by a
 * long, query statistics, the calculation mode, and a function that says which result codes count
 * as success.
 */
using System;
using System.Collections.Generic;

using welvanix.core.framework.constants.statistics;

namespace welvanix.core.framework.data.statistics
{
	/// <summary>
	/// contains context data for statistics calculation
	/// </summary>
	public sealed class StatisticsCalculationContextData
	{
		/// <summary>
		/// counters
		/// </summary>
		public List<StatisticCounterData> Counters { get; set; }

		/// <summary>
		/// The three analyzer id maps start empty rather than null, so entries can be added
		/// straight away. Counters and ClaimsStatistics start null.
		/// </summary>
		public Dictionary<IntervalStatisticData, HashSet<string>> IntervalRiskAnalyzerIds { get; set; } = new Dictionary<IntervalStatisticData, HashSet<string>>();

		public Dictionary<ClaimStatisticData, HashSet<string>> ClaimRiskClaimAnalyzerIds { get; set; } = new Dictionary<ClaimStatisticData, HashSet<string>>();

		public Dictionary<ClaimStatisticData, HashSet<string>> ClaimAnalyzerClaimAnalyzerIds { get; set; } = new Dictionary<ClaimStatisticData, HashSet<string>>();

		public Dictionary<long, ClaimStatisticData> ClaimsStatistics { get; set; }

		public QueryStatisticsData QueryStatistics { get; set; }

		public StatisticCalculationModes StatisticCalculationMode { get; set; }

		public bool HasResultCodes { get; set; }

		/// <summary>
		/// Takes a result code and returns true if it counts as success. It is null until assigned,
		/// so calling it unset throws NullReferenceException.
		/// </summary>
		public Func<int, bool> SuccessResultCode { get; set; }
	}
}
