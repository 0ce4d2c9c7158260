using System;

using welvanix.core.framework.attributes;
using welvanix.core.framework.data.query;

namespace welvanix.core.framework.data.statistics
{
  /// <summary>
  /// Represents the options to query statistics.
  /// </summary>
  [PocoClass]
  public sealed class QueryStatisticsData
  {
    /// <summary>
    /// The number of the intervals.
    /// </summary>
    public int IntervalCount { get; set; } = 1;

    /// <summary>
    /// The maximum end date of the last interval "day part".
    /// The time portion of this date is always 23:59:59!
    /// </summary>
    public DateTime EndUtcDate { get; set; } = DateTime.UtcNow.AddDays(1);

    /// <summary>
    /// The maximum duration of an interval in days (default = 500 years or 182500 days).
    /// </summary>
    public int IntervalDays { get; set; } = 182500;

    /// <summary>
    /// Identifies the klassic or medias data source (see <see cref="DataSource"/>).
    /// </summary>
    public int DataSource { get; set; } = 0;

    /// <summary>
    /// The claim sorting instructions.
    /// </summary>
    public SortQueryResultData ClaimSorting { get; set; }

    /// <summary>
    /// The claim paging instructions.
    /// </summary>
    public QueryResultPagingData ClaimPaging { get; set; }

    /// <summary>
    /// Identifies the which statistics (e.g. claim only, interval, analyzer) should be included in the result.
    /// </summary>
    public int StatisticParts { get; set; } = 0;

    /// <summary>
    /// Identifies intervals which don't have statistics.
    /// </summary>
    public bool IncludeEmptyIntervals { get; set; } = false;

    /// <summary>
    /// If not empty only results of claims are returned matching all filter criteria (<see cref="ClaimFilter"/>, <see cref="ClaimIds"/>, <see cref="TechnologyIds"/>).
    /// </summary>
    public string ClaimFilter { get; set; } = null;

    /// <summary>
    /// If not null it contains an array of claim ids to filter.
    /// </summary>
    public int[] ClaimIds { get; set; } = null;

    /// <summary>
    /// If not null it contains an array of technology ids to filter.
    /// </summary>
    public int[] TechnologyIds { get; set; } = null;

    /// <summary>
    /// If not null it contains an array of analyzer ids to filter.
    /// </summary>
    public string[] AnalyzerIds { get; set; } = null;

    /// <summary>
    /// If not null it contains an array of result codes to filter.
    /// </summary>
    public int[] ResultCodes { get; set; } = null;
  }

} // end of namespace
