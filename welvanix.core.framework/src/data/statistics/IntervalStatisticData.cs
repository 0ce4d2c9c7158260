using System;
using System.Collections.Generic;

using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.statistics
{

  /// <summary>
  /// Represents an interval in the statistics period.
  /// </summary>
  [PocoClass]
  public sealed class IntervalStatisticData
  {
    /// <summary>
    /// The start date of the interval.
    /// </summary>
    public DateTime Start { get; set; }

    /// <summary>
    /// The duration in days of the interval.
    /// </summary>
    public Int32 DurationDays { get; set; } = 0;

    /// <summary>
    /// The counter of succeeded jobs.
    /// </summary>
    public Int64 SucceededCounter { get; set; } = 0;

    /// <summary>
    /// The counter of failed jobs.
    /// </summary>
    public Int64 FailedCounter { get; set; } = 0;

    /// <summary>
    /// A dictionary of result code and count.
    /// </summary>
    public Dictionary<int, Int64> ResultCodeCounters { get; set; }

    /// <summary>
    /// A dictionary of risk category and count.
    /// </summary>
    public Dictionary<int, Int64> RiskCategoryCounters { get; set; }
  }

} // end of namespace
