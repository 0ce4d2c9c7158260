using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.data.analyzer
{
	/// <summary>
	/// Input for analyzing a whole system. The analyzer ids are split by how each analyzer builds
	/// its results.
	/// </summary>
	public sealed class SystemAnalysisTaskParameter
	{

		public Guid PipelineId { get; set; }

		/// <summary>
		/// Gets or sets the pipeline task's identifier that has executed it.
		/// </summary>
		public string PipelineTaskId { get; set; }

		/// <summary>
		/// This array has no default and stays null until assigned.
		/// </summary>
		public string[] SystemAnalyzerIds { get; set; }

		/// <summary>
		/// Gets or sets the analysis analyzer identifiers that are based on resource sub analysis results to generate an analysis result tree.
		/// </summary>
		public string[] TopDownAnalyzerIds { get; set; }

		/// <summary>
		/// Gets or sets the analysis analyzer identifiers that generate a result tree based on combined resource sub analysis results.
		/// </summary>
		public string[] BottomUpAnalyzerIds { get; set; }

		/// <summary>
		/// Gets or sets the analysis analyzer identifiers that create analysis results during a resource analysis.
		/// </summary>
		public string[] AclAnalyzerIds { get; set; }

		/// <summary>
		/// Gets or sets the scan identifier.
		/// </summary>
		public int ScanId { get; set; }

		/// <summary>
		/// Gets or sets the analysis identifier.
		/// </summary>
		public int AnalysisId { get; set; }

		/// <summary>
		/// Gets or sets the configurations of analysis result analyzers.
		/// </summary>
		public Dictionary<string, object> AnalyzerConfiguration { get; set; } = new Dictionary<string, object>();
	}
	/// <summary>
	/// Result of the system analysis task. It carries the name of the progress variable that the
	/// subtree tasks also receive.
	/// </summary>
	public sealed class SystemAnalysisTaskResult
	{

		/// <summary>
		/// Gets or sets the analysis identifier.
		/// </summary>
		public int AnalysisId { get; set; }

		/// <summary>
		/// Gets or sets whether the logging resource has been created implicitly.
		/// </summary>
		public bool IsCreated { get; set; }

		/// <summary>
		/// Gets or sets the variable that holds the analysis progress.
		/// </summary>
		public string AnalysisProgressVariableName { get; set; }
	}
}
