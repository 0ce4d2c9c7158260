using System;
using System.Collections.Generic;

using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.statistics;

namespace welvanix.core.framework.data.statistics
{
  /// <summary>
  /// Represents the data of a logical claim.
  /// </summary>
  [PocoClass]
  public sealed class ClaimStatisticData : IStatisticTotalCounters
  {
    /// <summary>
    /// The claim id.
    /// </summary>
    public int ClaimId { get; set; }

    /// <summary>
    /// The technology id of the claim.
    /// </summary>
    public int TechnologyId { get; set; }

    /// <summary>
    /// A dictionary of result code and count.
    /// </summary>
    public Dictionary<int, Int64> ResultCodeCounters { get; set; }

    /// <summary>
    /// A dictionary of risk category and count.
    /// </summary>
    public Dictionary<int, Int64> RiskCategoryCounters { get; set; }

    /// <summary>
    /// Contains a dictionary of analyzer and counter.
    /// </summary>
    public Dictionary<string, Int64> AnalyzerCounters { get; set; }

    /// <summary>
    /// An array of interval statistics.
    /// </summary>
    public IntervalStatisticData[] IntervalStatistics { get; set; }

    /// <summary>
    /// An array of interval statistics for each analyzer.
    /// </summary>
    public Dictionary<string, IntervalStatisticData[]> AnalyzerIntervalStatistics { get; set; }

    /// <summary>
    /// Gets or sets the total succeeded count.
    /// </summary>
    public Int64 TotalSucceededCounter { get; set; } = 0;

    /// <summary>
    /// Gets or sets the total failed count
    /// </summary>
    public Int64 TotalFailedCounter { get; set; } = 0;
  }

} // end of namespace
