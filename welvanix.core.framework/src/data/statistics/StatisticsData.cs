using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.statistics;

namespace welvanix.core.framework.data.statistics
{
	/// <summary>
	/// class containing overall system statistics data
	/// </summary>
	[PocoClass]
	public sealed class StatisticsData : IStatisticTotalCounters
	{
		/// <summary>
		/// Total number of claims in the system
		/// </summary>
		public int TotalClaimCount { get; set; }

		/// <summary>
		/// index of first claim from which statistics were generated
		/// </summary>
		public int FirstClaimIndex { get; set; }

		/// <summary>
		/// contains a dictionary with result codes and associated counters
		/// </summary>
		public System.Collections.Generic.Dictionary<int, long> ResultCodeCounters { get; set; }

		/// <summary>
		/// contains a dictionary with risk category codes and associated counters
		/// </summary>
		public System.Collections.Generic.Dictionary<int, long> RiskCategoryCounters { get; set; }

		/// <summary>
		/// contains a dictionary with analyzer id codes and associated counters
		/// </summary>
		public System.Collections.Generic.Dictionary<string, long> AnalyzerCounters { get; set; }

		/// <summary>
		/// contains a summarized statistics data for all claims
		/// </summary>
		public ClaimStatisticData SummarizedStatistics { get; set; }

		/// <summary>
		/// contains array of statistics from each claim
		/// </summary>
		public ClaimStatisticData[] ClaimsStatistics { get; set; }

		/// <summary>
		/// Total number how many times result code mapped to "Succeeded" was counted
		/// </summary>
		public long TotalSucceededCounter { get; set; }

		/// <summary>
		/// Total number how many times result code mapped to "Failed" was counted
		/// </summary>
		public long TotalFailedCounter { get; set; }
	}
}
