using System.Collections.Generic;
using System.Text;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	using welvanix.core.framework.extensions;

	/// <summary>
	/// The internal statement for while statements.
	/// </summary>
	internal sealed class WhileStatement : LoopStatement
	{
		/// <summary>
		/// Gets or sets the expression that represents the condition of the while loop.
		/// </summary>
		public string ConditionExpression { get; set; }

		/// <summary>
		/// Initializes a new instance of the internal statement.
		/// </summary>
		/// <param name="startPosition">Zero-based start position of the statement string within the document string.</param>
		/// <param name="endPosition">Zero-based end position of the statement string within the document string.</param>
		/// <param name="tokenIndex">Zero-based index of the token that represents the statement.</param>
		public WhileStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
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
			// The document text before the loop header is emitted once, not on every iteration.
			AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);

			// This is the position just after the loop header. Each iteration restarts here so
			// that the nested statements run again from the same place.
			int loopStatementPosition = EndPosition + 1;

			bool condition;
			try
			{
				// The condition is evaluated before the first pass, so a false condition runs the
				// body zero times. Evaluation errors are attributed to the while token.
				condition = scriptEnvironment.GetExpression(ConditionExpression).EvaluateBoolValue(expressionEnvironment);
			}
			catch
			{
				scriptEnvironment.SetErrorTokenIndex(TokenIndex);

				throw;
			}

			while (condition)
			{
				documentPosition = loopStatementPosition;

				// The nested statements advance documentPosition through the body. The remaining
				// literal text up to the end marker is then appended for this iteration.
				base.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);

				AppendToResult(result, document, documentPosition, EndLoopStatement.StartPosition - 1, scriptEnvironment);
				try
				{
					// Nothing in this method limits the number of iterations. The body must change
					// the variables the condition reads, or the loop never ends.
					condition = scriptEnvironment.GetExpression(ConditionExpression).EvaluateBoolValue(expressionEnvironment);
				}
				catch
				{
					scriptEnvironment.SetErrorTokenIndex(TokenIndex);

					throw;
				}
			}

			// The end marker is executed only once, after the final iteration, using the
			// environment as it stands after the last pass.
			documentPosition = EndLoopStatement.StartPosition;
			EndLoopStatement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
		}

		/// <summary>
		/// Gets the dictionary containing the variable names that are accessed within the current statement.
		/// </summary>
		/// <param name="scriptEnvironment">The script environment.</param>
		/// <returns>The dictionary containing the variable names.</returns>
		public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
		{
			return base.GetAccessedVariableNames(scriptEnvironment).Merge(scriptEnvironment.GetExpression(ConditionExpression).GetAccessedVariableNames());
		}
	}
}
