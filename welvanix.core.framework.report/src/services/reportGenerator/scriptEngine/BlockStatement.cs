using System.Linq;
using System.Text;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	/// <summary>
	/// The internal statement for block statements.
	/// </summary>
	internal sealed class BlockStatement : StatementBlock
	{
		/// <summary>
		/// Gets or sets the statement that represents the end of the block.
		/// </summary>
		public RemoveStatement EndBlockStatement { get; set; }

		/// <summary>
		/// Initializes a new instance of the internal statement.
		/// </summary>
		/// <param name="startPosition">Zero-based start position of the statement string within the document string.</param>
		/// <param name="endPosition">Zero-based end position of the statement string within the document string.</param>
		/// <param name="tokenIndex">Zero-based index of the token that represents the statement.</param>
		public BlockStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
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
			AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);
			documentPosition = EndPosition + 1;

			// Nested statements run in a child environment, so assignments made inside the block
			// stay local unless they are copied out below.
			ExpressionEvaluationEnvironment innerExpressionEnvironment = new ExpressionEvaluationEnvironment(expressionEnvironment, true, true, true, true);

			foreach (Statement statement in NestedStatements)
			{
				statement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, innerExpressionEnvironment);
			}

			// Variables first created inside the block are copied into the outer environment with
			// their final values. Changes to variables that already existed outside are not copied
			// back by this loop.
			string[] originalVariableNames = expressionEnvironment.GetVariableNames();
			foreach (string variableName in innerExpressionEnvironment.GetVariableNames())
			{
				if (!originalVariableNames.Contains(variableName))
				{
					expressionEnvironment.SetVariableValue(new ExpressionVariableData(variableName, innerExpressionEnvironment.EvaluateVariableValue(variableName)));
				}
			}

			// The end marker runs with the outer environment, after the new variables have been
			// copied into it.
			EndBlockStatement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
		}
	}
}
