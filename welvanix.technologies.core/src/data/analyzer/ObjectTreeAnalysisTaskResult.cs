namespace welvanix.technologies.core.data.analyzer
{
	/// <summary>
	/// Outcome of one subtree analysis task. Top-down and bottom-up object counts are kept
	/// separately.
	/// </summary>
	public sealed class ObjectTreeAnalysisTaskResult
	{
		/// <summary>
		/// Gets or sets the audit result.
		/// </summary>
		public int State { get; set; }

		/// <summary>
		/// Gets or sets the resources that are associated with other technologies.
		/// </summary>
		public NextAnalysisObjectData[] NextAnalysisObjects { get; set; }

		/// <summary>
		/// Gets or sets the number of audit results during the audit task execution.
		/// </summary>
		public int AnalysisResultCount { get; set; }

		/// <summary>
		/// Gets or sets the audited resources count.
		/// </summary>
		public int AnalyzedTopDownObjectCount { get; set; }

		/// <summary>
		/// Gets or sets the audited resources count.
		/// </summary>
		public int AnalyzedBottomUpObjectCount { get; set; }
	}
}
