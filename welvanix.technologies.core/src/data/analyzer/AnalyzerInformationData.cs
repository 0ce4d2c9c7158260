using welvanix.core.framework.attributes;
using welvanix.core.framework.data.localization;

namespace welvanix.technologies.core.data.analyzer
{
	/// <summary>
	/// Descriptive data for one analyzer. AnalyzerId is a string here, whereas
	/// ResourceAnalyzerConfigurationData.Id is an int.
	/// </summary>
	[PocoClass]
	public sealed class AnalyzerInformationData
	{
		/// <summary>
		/// Gets or sets the analyzer identifier.
		/// </summary>
		public string AnalyzerId { get; set; }

		/// <summary>
		/// Gets or sets whether the analyzer creates analyzes results.
		/// </summary>
		public bool IsInternal { get; set; }

		/// <summary>
		/// Gets or sets the localized analyzer name.
		/// </summary>
		public welvanix.core.framework.data.localization.LanguageStringData Name { get; set; }

		/// <summary>
		/// Gets or sets the localized analyzer description that explains the analyzers operation.
		/// </summary>
		public welvanix.core.framework.data.localization.LanguageStringData Description { get; set; }

		/// <summary>
		/// Gets or sets the risk gategory of the analyzer.
		/// </summary>
		public int RiskCategory { get; set; }
	}

	/// <summary>
	/// Not sealed, unlike the other settings types. Its only setting is the export file name.
	/// </summary>
	public class ExportAnalyzerConfigurationData
	{

		/// <summary>
		/// Gets or sets the report file name.
		/// </summary>
		public string JsonExportFileName { get; set; }
	}
}
