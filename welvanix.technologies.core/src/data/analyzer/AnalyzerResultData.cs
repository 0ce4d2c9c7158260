using welvanix.core.framework.attributes;
using welvanix.core.framework.data.localization;
using welvanix.technologies.core.data.modification;

using System;

namespace welvanix.technologies.core.data.analyzer
{
	/// <summary>
	/// Result of one analyzer for one resource. Actions and Hints start as empty arrays, so
	/// consumers can enumerate them without a null check.
	/// </summary>
	[PocoClass]
	public sealed class AnalyzerResultData
	{

		/// <summary>
		/// Gets or sets the analyzer identifier that created the analysis result.
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// Gets or sets the number of resources that are associated with the analysis result.
		/// </summary>
		public int ChildrenResultCount { get; set; }

		/// <summary>
		/// Gets or sets the localized analysis message.
		/// </summary>
		public LanguageStringData Description { get; set; }

		/// <summary>
		/// Gets or sets the resource modification actions that can be applied by an authorized user.
		/// </summary>
		public ModifyActionData[] Actions { get; set; } = new ModifyActionData[0];

		/// <summary>
		/// Gets or sets the hints of the analysis results.
		/// </summary>
		public AnalyzerHintData[] Hints { get; set; } = new AnalyzerHintData[0];
	}
	/// <summary>
	/// All results for one analyzed resource. AnalyzerResults is keyed by analyzer id and ignores
	/// case, so "Owner" and "owner" refer to the same entry. If a setter replaces the dictionary,
	/// that comparer is lost unless the new dictionary supplies it.
	/// </summary>
	[PocoClass]
	public sealed class ResourceAnalysisResultData
	{

		/// <summary>
		/// Gets or sets the identifier of the technology which has found the analyzed resource..
		/// </summary>
		public int ScanId { get; set; }

		/// <summary>
		/// Gets or sets the analysis identifier.
		/// </summary>
		public int AnalysisId { get; set; }

		/// <summary>
		/// Gets or sets the claim identifier of the analyzed resource,
		/// </summary>
		public int ClaimId { get; set; }

		/// <summary>
		/// Gets or sets the technology identifier.
		/// </summary>
		public int TechnologyId { get; set; }

		/// <summary>
		/// Gets or sets the identifier of the component technology instance.
		/// </summary>
		public int SystemEntryPointId { get; set; }

		/// <summary>
		/// Gets or sets the parent resource connected with the analyzed resource
		/// </summary>
		public int ParentResourceId { get; set; }

		/// <summary>
		/// Gets or sets the resource identifier.
		/// </summary>
		public int ResourceId { get; set; }

		/// <summary>
		/// Gets or sets the unified resource identifier of the analyzed object.
		/// </summary>
		public string Uri { get; set; }

		/// <summary>
		/// Gets or sets the results of all analyzers.
		/// </summary>
		public System.Collections.Generic.Dictionary<string, AnalyzerResultData> AnalyzerResults { get; set; } = new System.Collections.Generic.Dictionary<string, AnalyzerResultData>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Gets or sets the localized analysis warnings.
		/// </summary>
		public welvanix.core.framework.data.localization.LanguageStringData[] Warnings { get; set; } = Array.Empty<welvanix.core.framework.data.localization.LanguageStringData>();

		/// <summary>
		/// Gets or sets the localized analysis errors.
		/// </summary>
		public welvanix.core.framework.data.localization.LanguageStringData[] Errors { get; set; } = Array.Empty<welvanix.core.framework.data.localization.LanguageStringData>();
	}
}
