using System.Collections.Generic;
using System.Text;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	/// <summary>
	/// The internal statement for color statements.
	/// </summary>
	internal sealed class ColorStatement : StatementBlock
	{
		/// <summary>
		/// Gets or sets the expression that represents the color.
		/// </summary>
		public string ColorExpression { get; set; }

		/// <summary>
		/// Gets or sets the statement that represents the end of the color.
		/// </summary>
		public RemoveStatement EndColorStatement { get; set; }

		/// <summary>
		/// Initializes a new instance of the internal statement.
		/// </summary>
		/// <param name="startPosition">Zero-based start position of the statement string within the document string.</param>
		/// <param name="endPosition">Zero-based end position of the statement string within the document string.</param>
		/// <param name="tokenIndex">Zero-based index of the token that represents the statement.</param>
		public ColorStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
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
			try
			{
				AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);
				documentPosition = EndPosition + 1;
				// Output produced by the body and the end marker starting at this index is cut out
				// and replaced by the coloured version.
				int startIndex = result.Length;
				base.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
				EndColorStatement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
				// The colour expression is evaluated after the body has run, so it sees any
				// variable changes the body made. The returned text replaces the captured span as
				// a whole.
				string closingTag = scriptEnvironment.SetTextColor(result.ToString().Substring(startIndex), scriptEnvironment.GetExpression(ColorExpression).EvaluateIntValue(expressionEnvironment));
				// Truncating before appending drops the uncoloured copy. For example, 40
				// characters before the statement and 12 produced by the body leave 40 plus the
				// length of the coloured text.
				result.Length = startIndex;
				result.Append(closingTag);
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
		public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
		{
			return scriptEnvironment.GetExpression(ColorExpression).GetAccessedVariableNames();
		}
	}
}
