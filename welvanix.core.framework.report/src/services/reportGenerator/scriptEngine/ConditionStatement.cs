using System.Collections.Generic;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	/// <summary>
	/// The base class for internal statements that represent an if block.
	/// </summary>
	internal class ConditionStatement : StatementBlock
	{
		/// <summary>
		/// Gets or sets the expression that represents the if condition.
		/// </summary>
		public string ConditionExpression { get; set; }

		/// <summary>
		/// Initializes a new instance of the internal statement.
		/// </summary>
		/// <param name="startPosition">Zero-based start position of the statement string within the document string.</param>
		/// <param name="endPosition">Zero-based end position of the statement string within the document string.</param>
		/// <param name="tokenIndex">Zero-based index of the token that represents the statement.</param>
		public ConditionStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
		{
		}

		/// <summary>
		/// Returns the result of the current if condition. The result is either true or false.
		/// </summary>
		/// <param name="scriptEnvironment">The script environment that contains the result expressions.</param>
		/// <param name="expressionEnvironment">The environment for expression evaluation.</param>
		/// <returns>True if the if condition is true; otherwise false.</returns>
		public bool GetConditionResult(IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment)
		{
			// Only the boolean outcome is exposed. Choosing which branch to run and marking the
			// error token on failure are left to the caller.
			return scriptEnvironment.GetExpression(ConditionExpression).EvaluateBoolValue(expressionEnvironment);
		}

		/// <summary>
		/// Gets the dictionary containing the variable names that are accessed within the current statement.
		/// </summary>
		/// <param name="scriptEnvironment">The script environment.</param>
		/// <returns>The dictionary containing the variable names.</returns>
		public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
		{
			// Variables read by the condition are merged with those of the nested statements, so a
			// name used in both places appears only once.
			return base.GetAccessedVariableNames(scriptEnvironment).Merge(scriptEnvironment.GetExpression(ConditionExpression).GetAccessedVariableNames());
		}
	}
}
