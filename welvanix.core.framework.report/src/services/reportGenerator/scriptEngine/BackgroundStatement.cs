using System.Collections.Generic;
using System.Text;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	/// <summary>
	/// The internal statement for background statements.
	/// </summary>
	internal sealed class BackgroundStatement : StatementBlock
	{
		/// <summary>
		/// Gets or sets the expression that represents the color.
		/// </summary>
		public string ColorExpression { get; set; }

		/// <summary>
		/// Gets or sets the scope to which the background is applied.
		/// </summary>
		public BackgroundScope Scope { get; set; }

		/// <summary>
		/// Gets or sets the statement that represents the end of the background.
		/// </summary>
		public RemoveStatement EndBackgroundStatement { get; set; }

		/// <summary>
		/// Initializes a new instance of the internal statement.
		/// </summary>
		/// <param name="startPosition">Zero-based start position of the statement string within the document string.</param>
		/// <param name="endPosition">Zero-based end position of the statement string within the document string.</param>
		/// <param name="tokenIndex">Zero-based index of the token that represents the statement.</param>
		public BackgroundStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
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
			// The start of the coloured region is recorded after the preceding text has been
			// appended and the header skipped, so only the body and end marker output is coloured.
			try
			{
				AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);
				documentPosition = EndPosition + 1;
				int startIndex = result.Length;
				base.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
				// The end marker runs before the colour is applied, so the span from startIndex
				// includes whatever that marker emits.
				EndBackgroundStatement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
				// The colour expression is evaluated after the body, so it sees any variable
				// changes the body made. An invalid colour fails only after the body output has
				// been written.
				scriptEnvironment.SetBackgroundColor(result, startIndex, scriptEnvironment.GetExpression(ColorExpression).EvaluateIntValue(expressionEnvironment), Scope);
			}
			catch
			{
				scriptEnvironment.SetErrorTokenIndex(TokenIndex);
				throw;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the parallel execution of this statement type is supported.
		/// </summary>
		/// <returns>True if the parallel execution of this statement type is supported; otherwise false.</returns>
		public override bool IsParallelExecutionSupported()
		{
			// Only paragraph-scoped backgrounds allow parallel execution. Every other scope forces
			// sequential execution, even when the nested statements would allow it.
			return Scope == BackgroundScope.Paragraph && base.IsParallelExecutionSupported();
		}

		/// <summary>
		/// Gets the dictionary containing the variable names that are accessed within the current statement.
		/// </summary>
		/// <param name="scriptEnvironment">The script environment.</param>
		/// <returns>The dictionary containing the variable names.</returns>
		public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
		{
			// Only the colour expression contributes names, so variables read by the nested
			// statements are not reported through this override.
			return scriptEnvironment.GetExpression(ColorExpression).GetAccessedVariableNames();
		}
	}
}
