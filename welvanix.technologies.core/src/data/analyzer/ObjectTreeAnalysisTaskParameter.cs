/*
 * Parameter object for one object-tree analysis task. It carries the pipeline, scan and analysis
 * identifiers, the top-down and bottom-up analyzer lists, per-analyzer configuration and the
 * resource to analyze, and it renders a one-line text summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.core.data.analyzer
{
	public sealed class ObjectTreeAnalysisTaskParameter
	{

		public override string ToString()
		{
			// Union lists each analyzer id only once, even when it appears in both arrays, with
			// the top-down ids first.
			return $"AnalysisId = {AnalysisId}; Analyzers = {string.Join(",", TopDownAnalyzerIds.Union(BottomUpAnalyzerIds))}; ScanId = {ScanId}; URI = {AnalysisResource.Uri}";
		}


		public Guid PipelineId { get; set; }

		/// <summary>
		/// Gets or sets the pipeline task's identifier that has executed it.
		/// </summary>
		public string PipelineTaskId { get; set; }

		public int ScanId { get; set; }
		public int AnalysisId { get; set; }
		public string AnalysisProgressVariableName { get; set; }
		public string[] TopDownAnalyzerIds { get; set; }
		public string[] BottomUpAnalyzerIds { get; set; }
		public Dictionary<string, object> AnalyzerConfiguration { get; set; } = new Dictionary<string, object>();
		public int CurrentAnalysisDepth { get; set; }
		public technologies.core.data.scanner.ResourceData AnalysisResource { get; set; }
	}
}
