namespace welvanix.suite.webApi.constants
{
  /// <summary>
  /// Data sources of the statistics route; the analysis storage takes a source minus 200 as its counter id.
  /// </summary>
  public enum StatisticsDataSource
  {
    Documentation = 100,
    AnalysisResults = 201,
    AnalysisResultTags = 202,
    AnalysisResultChecks = 203
  }
}
