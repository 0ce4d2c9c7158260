namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine {
  internal sealed class RemoveStatement : Statement {

    #region Public Properties

    /// <summary>
    ///   Indicates if the end token is an empty token
    /// </summary>
    public bool EmptyEndToken { get; set; }

    #endregion

    #region Constructors

    /// <summary>
    ///   A remove statement.
    /// </summary>
    /// <param name="startPosition">The start position in the document.</param>
    /// <param name="endPosition">The end position in the document.</param>
    /// <param name="tokenIndex">The index of this token.</param>
    public RemoveStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex) {
    }

    #endregion

    #region Implementation of abstract methods

    internal override void ExecuteCommand(System.Text.StringBuilder result, string document, ref int documentPosition, IScriptExecutionEnvironment scriptEnvironment,
                                          welvanix.core.framework.services.expressions.ExpressionEvaluationEnvironment expressionEnvironment) {
      // The end index is inclusive, so StartPosition - 1 copies the text up to, but not including,
      // the first character of the statement.
      AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);
      if (!EmptyEndToken) {
        // The document parameter is reused to hold the tag; the caller's string is untouched
        // because it is passed by value.
        document = "{#remove}";
        AppendToResult(result, document, 0, document.Length - 1, scriptEnvironment);
      }
      // Skips the statement, whose EndPosition is its last character.
      documentPosition = EndPosition + 1;
    }
    #endregion

  }
}
