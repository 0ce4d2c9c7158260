using System;

namespace welvanix.core.framework.data.statistics
{

  /// <summary>
  /// Represents statistic counter data.
  /// </summary>
  public sealed class StatisticCounterData
  {
    /// <summary>
    /// The start of the statistic interval.
    /// </summary>
    public DateTime IntervalStartDate { get; set; }

    /// <summary>
    /// The id of the classificaton.
    /// </summary>
    public int ClaimId { get; set; }

    /// <summary>
    /// The id of the technology.
    /// </summary>
    public int TechnologyId { get; set; }

    /// <summary>
    /// The id of the analyzer.
    /// </summary>
    public string AnalyzerId { get; set; }

    /// <summary>
    /// The result code of the classification.
    /// </summary>
    public int ResultCode { get; set; }

    /// <summary>
    /// The risk category of the classificaton.
    /// </summary>
    public int RiskCategory { get; set; }

    /// <summary>
    /// The number of succeeded/failed classifications.
    /// </summary>
    public int Count { get; set; }
  }

} // end of namespace
