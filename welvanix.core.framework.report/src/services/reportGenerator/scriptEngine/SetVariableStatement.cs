/*
 * Evaluates an expression and stores its value under a named variable, after first copying the
 * document text that precedes the statement into the output; it also reports the variables
 * involved.
 */
using System.Text;
using System.Collections.Generic;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.extensions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	internal sealed class SetVariableStatement : Statement
	{
		public string Name
		{
			get;
			set;
		}

		public string Expression
		{
			get;
			set;
		}

		public SetVariableStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
		{
		}

		internal override void ExecuteCommand
		(
			StringBuilder result,
			string document,
			ref int documentPosition,
			IScriptExecutionEnvironment scriptEnvironment,
			welvanix.core.framework.services.expressions.ExpressionEvaluationEnvironment expressionEnvironment
		)
		{
			try
			{
				// Copy the document text from the current position up to just before the
				// statement's start, so the output keeps the source order.
				this.AppendToResult(result, document, documentPosition, this.StartPosition - 1, scriptEnvironment);
				expressionEnvironment.SetVariableValue(new ExpressionVariableData(Name, scriptEnvironment.GetExpression(this.Expression).EvaluateValue(expressionEnvironment)));
				// Move past the statement's last character so the next step resumes after it.
				documentPosition = this.EndPosition + 1;
			}
			catch
			{
				// Mark this statement's token in the script environment, then rethrow the original
				// exception unchanged.
				scriptEnvironment.SetErrorTokenIndex(TokenIndex);
				throw;
			}
		}

		public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
		{
			// Combines the assigned name with the names the expression reads.
			return new Dictionary<string, bool> { { Name, true } }.Merge(scriptEnvironment.GetExpression(this.Expression).GetAccessedVariableNames());
		}
	}
}
