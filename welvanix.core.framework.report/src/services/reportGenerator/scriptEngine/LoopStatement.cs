namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	/// <summary>
	/// The abstract internal statement for loop statements that have internal statements.
	/// </summary>
	internal abstract class LoopStatement : StatementBlock
	{
		/// <summary>
		/// Gets or sets the statement that represents the end of the loop.
		/// </summary>
		public RemoveStatement EndLoopStatement { get; set; }

		/// <summary>
		/// Initializes a new instance of the internal statement.
		/// </summary>
		/// <param name="startPosition">Zero-based start position of the statement string within the document string.</param>
		/// <param name="endPosition">Zero-based end position of the statement string within the document string.</param>
		/// <param name="tokenIndex">Zero-based index of the token that represents the statement.</param>
		protected LoopStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
		{
		}
	}
}
