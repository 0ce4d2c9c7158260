/*
 * Brackets the per-resource export with the start and end of a JSON array in the configured file.
 * StartAnalysis overwrites the file with an opening bracket. The resource analyzer then appends
 * one object plus a comma per resource, and FinishAnalysis appends null and the closing bracket.
 * Two resources give [ {…}, {…}, null ], where the trailing null takes the place after the last
 * comma, so readers see one extra null element.
 */
using welvanix.technologies.core.data.analyzer;
using System;
using System.Collections.Concurrent;
using System.IO;


namespace welvanix.technologies.core.services.analysis
{
	public sealed class ResourceExportSystemAnalyzerService : welvanix.technologies.core.services.analysis.SystemAnalyzerService<welvanix.technologies.core.data.analyzer.ExportAnalyzerConfigurationData>
	{
		public const string Id = "all.exportSystem.scan";
		public override string AnalyzerId => Id;

		private System.Threading.Mutex mutex;

		protected override void StartAnalysis(welvanix.technologies.core.data.analyzer.SystemAnalysisTaskParameter parameter, welvanix.technologies.core.data.analyzer.SystemAnalysisTaskResult result, welvanix.technologies.core.data.analyzer.ExportAnalyzerConfigurationData analyzerConfiguration, System.Func<bool> isCanceled, System.Action<welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData> saveResourceAnalysisResult)
		{
			// Uses the same naming scheme as the resource analyzer's lock, so both refer to the
			// same named mutex.
			mutex = new System.Threading.Mutex(false, "lock_" + analyzerConfiguration.JsonExportFileName.Replace("\\", "_").Replace(":", "_"));
			// WriteAllText replaces any earlier export in that file.
			System.IO.File.WriteAllText(analyzerConfiguration.JsonExportFileName, "[" + System.Environment.NewLine);
		}

		protected override void FinishAnalysis(welvanix.technologies.core.data.analyzer.SystemAnalysisTaskParameter parameter, welvanix.technologies.core.data.analyzer.SystemAnalysisTaskResult result, welvanix.technologies.core.data.analyzer.ExportAnalyzerConfigurationData analyzerConfiguration, System.Func<bool> isCanceled, System.Action<welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData> saveResourceAnalysisResult)
		{
			mutex = new System.Threading.Mutex(false, "lock_" + analyzerConfiguration.JsonExportFileName.Replace("\\", "_").Replace(":", "_"));
			System.IO.File.AppendAllText(analyzerConfiguration.JsonExportFileName, "null" + System.Environment.NewLine + "]");
			mutex.Close();
			mutex.Dispose();
		}
	}
}
