using welvanix.core.framework.attributes;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace welvanix.technologies.core.data.analyzer
{
	/// <summary>
	/// Summary of one analysis run. AnalyzerIds are strings, while ScanIds are integers.
	/// </summary>
	[PocoClass]
	public sealed class AnalysisInformationData
	{

		/// <summary>
		/// Gets or sets the analysis identifier.
		/// </summary>
		public int AnalysisId { get; set; }

		/// <summary>
		/// Gets or sets the analysis result type.
		/// </summary>
		public int Result { get; set; }

		/// <summary>
		/// Gets or sets the analysis start user.
		/// </summary>
		public int UserId { get; set; }

		/// <summary>
		/// Gets or sets the analysis mode.
		/// </summary>
		public int Mode { get; set; }

		/// <summary>
		/// Gets or sets the analysis start time.
		/// </summary>
		public DateTime StartTime { get; set; }

		/// <summary>
		/// Gets or sets the analysis duration.
		/// </summary>
		public TimeSpan Duration { get; set; }

		/// <summary>
		/// Gets or sets the analyzer identifiers.
		/// </summary>
		public string[] AnalyzerIds { get; set; }

		/// <summary>
		/// Gets or sets the original scan identifiers.
		/// </summary>
		public int[] ScanIds { get; set; }
	}
	/// <summary>
	/// Points the pipeline at a resource in another scan. It pairs a scan id with a resource id.
	/// </summary>
	public sealed class NextAnalysisObjectData
	{

		/// <summary>
		/// Gets or sets the scan identifier.
		/// </summary>
		public int ScanId { get; set; }

		/// <summary>
		/// Gets or sets the resource identifier.
		/// </summary>
		public int ResourceId { get; set; }
	}
	/// <summary>
	/// Counters for an analysis query. Each total sits beside a filtered value.
	/// FilteredAnalyzerCounters is get-only and created with the instance, so callers fill it in
	/// place and cannot replace it.
	/// </summary>
	[PocoClass]
	public sealed class AnalysisQueryCountersData
	{
		public int TotalObjectCount { get; set; }
		public int FilteredObjectCount { get; set; }
		public int TotalActionCount { get; set; }
		public int FilteredActionCount { get; set; }
		public int TotalHintCount { get; set; }
		public int FilteredHintCount { get; set; }

		/// <summary>
		/// The key is the analyzer id string, which is also kept in AnalyzerCounterData.AnalyzerId.
		/// Nothing here makes the two match.
		/// </summary>
		public Dictionary<string, AnalyzerCounterData> FilteredAnalyzerCounters { get; } = new Dictionary<string, AnalyzerCounterData>();
	}

	[PocoClass]
	public sealed class AnalyzerCounterData
	{
		public string AnalyzerId { get; set; }
		public int ObjectCount { get; set; }
		public int ActionCount { get; set; }
		public int HintCount { get; set; }
	}
}
