/*
 * Exports each resource it visits by appending it to the configured file as indented JSON followed
 * by a comma. It applies to every resource at folder levels 0 through 99 and returns no analysis
 * result. The system analyzer in the next file writes the opening bracket before these fragments
 * and a closing null element after them, which turns them into one JSON array.
 */
using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;


namespace welvanix.technologies.core.services.analysis
{
	public sealed class ResourceExportResourceTreeAnalyzer : TopDownResourceTreeAnalyzer<ExportAnalyzerConfigurationData>
	{
		public const string Id = "all.exportObject.scan";
		public override string AnalyzerId => Id;

		protected override welvanix.technologies.core.data.analyzer.AnalyzerResultData AnalyzeTopDownResource(welvanix.core.framework.services.ServiceManager serviceManager, ExportAnalyzerConfigurationData analyzerConfiguration, welvanix.technologies.core.data.scanner.ResourceData parentResource, welvanix.technologies.core.data.scanner.ResourceData resource, welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData resourceAnalysisResult)
		{
			// The mutex name is the file path with backslashes and colons replaced. For example,
			// C:\export\a.json gives lock_C__export_a.json. Every writer of the same file, in any
			// thread or process, therefore takes the same named lock, so appends made here are
			// serialized.
			using (var mutex = new System.Threading.Mutex(false, "lock_" + analyzerConfiguration.JsonExportFileName.Replace("\\", "_").Replace(":", "_")))
			{
				mutex.WaitOne();
				// ReleaseMutex is in finally, so a failed write does not leave the lock held.
				try { System.IO.File.AppendAllText(analyzerConfiguration.JsonExportFileName, Newtonsoft.Json.JsonConvert.SerializeObject(resource, Newtonsoft.Json.Formatting.Indented) + ","); }
				finally { mutex.ReleaseMutex(); }
			}

			return null;
		}

		protected override bool IsApplicable(welvanix.core.framework.services.ServiceManager serviceManager, ExportAnalyzerConfigurationData analyzerConfiguration, welvanix.technologies.core.data.scanner.ResourceData resource)
		{
			return true;
		}

		protected override int GetMinFolderLevel(welvanix.core.framework.services.ServiceManager serviceManager, ExportAnalyzerConfigurationData analyzerConfiguration)
		{
			return 0;
		}

		protected override int GetMaxFolderLevel(welvanix.core.framework.services.ServiceManager serviceManager, ExportAnalyzerConfigurationData analyzerConfiguration)
		{
			return 99;
		}
	}
}
