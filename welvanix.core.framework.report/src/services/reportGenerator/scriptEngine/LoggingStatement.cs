using System.Text;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	/// <summary>
	/// The internal statement for the logging.
	/// </summary>
	internal sealed class LoggingStatement : Statement
	{
		/// <summary>
		/// Gets or sets the name that is logged prior to the message.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the expression that represents the message.
		/// </summary>
		public string Expression { get; set; }

		/// <summary>
		/// Initializes a new instance of the internal statement.
		/// </summary>
		/// <param name="startPosition">Zero-based start position of the statement string within the document string.</param>
		/// <param name="endPosition">Zero-based end position of the statement string within the document string.</param>
		/// <param name="tokenIndex">Zero-based index of the token that represents the statement.</param>
		public LoggingStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
		{
		}

		/// <summary>
		/// Executes the statement.
		/// </summary>
		/// <param name="result">The string builder that contains the current result of the script execution.</param>
		/// <param name="document">The document where the script statements are contained.</param>
		/// <param name="documentPosition">The zero-based position of the next character of the document to execute.</param>
		/// <param name="scriptEnvironment">The script environment.</param>
		/// <param name="expressionEnvironment">The expression evaluation environment.</param>
		internal override void ExecuteCommand(StringBuilder result, string document, ref int documentPosition, IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment)
		{
			// Any failure while evaluating the message marks this statement as the error token and
			// aborts execution, unlike a status failure.
			try
			{
				AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);
				// The message is logged at debug level as "Name: value". The value is formatted
				// through string interpolation, so a null value produces an empty text after the
				// colon.
				scriptEnvironment.LogMessage(LogLevel.Debug, "ReportScriptExecution", $"{Name}: {scriptEnvironment.GetExpression(Expression).EvaluateValue(expressionEnvironment)}");
				// The logging statement adds nothing to the generated document apart from the text
				// that precedes it.
				documentPosition = EndPosition + 1;
			}
			catch
			{
				scriptEnvironment.SetErrorTokenIndex(TokenIndex);
				throw;
			}
		}
	}
}
