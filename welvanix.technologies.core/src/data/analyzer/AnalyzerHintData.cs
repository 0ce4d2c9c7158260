/*
 * A plain data record for one analyzer hint. It ties a technology, entry point, source analyzer
 * and object URI to localized explanations and named parameters.
 */
using welvanix.core.framework.attributes;
using System.Collections.Generic;

namespace welvanix.technologies.core.data.analyzer
{
	[PocoClass]
	public sealed class AnalyzerHintData
	{
		public int TechnologyId { get; set; }
		public int HintId { get; set; }
		public int SystemEntryPointId { get; set; }
		public string SourceAnalyzer { get; set; }
		public welvanix.core.framework.data.localization.LanguageStringData[] Explanations { get; set; }
		public string ObjectUri { get; set; }
		/// <summary>
		/// Parameter values are untyped objects keyed by name.
		/// </summary>
		public Dictionary<string, object> HintParameters { get; set; }
	}
}
