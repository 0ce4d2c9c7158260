using System.Text;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	/// <summary>
	/// The internal statement for result statements.
	/// </summary>
	internal sealed class ResultStatement : Statement
	{
		/// <summary>
		/// Gets or sets the expression that represents the result.
		/// </summary>
		public string Expression { get; set; }

		/// <summary>
		/// Initializes a new instance of the internal statement.
		/// </summary>
		/// <param name="startPosition">Zero-based start position of the statement string within the document string.</param>
		/// <param name="endPosition">Zero-based end position of the statement string within the document string.</param>
		/// <param name="tokenIndex">Zero-based index of the token that represents the statement.</param>
		public ResultStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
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
			// Any failure, including copying the preceding text, marks this statement as the error
			// token before rethrowing.
			try
			{
				AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);
				// The value is handed to the environment as the procedure result. Execution
				// continues afterwards, so a later result statement replaces this one.
				scriptEnvironment.SetProcedureResult(scriptEnvironment.GetExpression(Expression).EvaluateValue(expressionEnvironment));
				// The statement text itself is never written to the output.
				documentPosition = EndPosition + 1;
			}
			catch
			{
				scriptEnvironment.SetErrorTokenIndex(TokenIndex);
				throw;
			}
		}

		/// <summary>
		/// Gets the dictionary containing the variable names that are accessed within the current statement.
		/// </summary>
		/// <param name="scriptEnvironment">The script environment.</param>
		/// <returns>The dictionary containing the variable names.</returns>
		public override System.Collections.Generic.Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
		{
			// Only the result expression contributes variable names, because this statement has no
			// nested statements.
			return scriptEnvironment.GetExpression(Expression).GetAccessedVariableNames();
		}
	}
}
