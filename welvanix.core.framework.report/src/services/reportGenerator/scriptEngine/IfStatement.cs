/*
 * Runs the first branch of an if, else-if and else chain whose condition holds, then passes
 * control to the end-if statement. The text before the header is copied, and conditions are
 * evaluated in order, so none after the first true one is evaluated. A failure in any condition is
 * recorded against this if statement's token. Parallel support is computed once and cached, and
 * the accessed variables are the union over all branches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	internal sealed class IfStatement : ConditionStatement
	{
		/// <summary>
		/// Filled on the first call and reused afterwards, so later changes to the branches are not
		/// reflected.
		/// </summary>
		private bool? isParallelExecutionSupported = null;

		public IfStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
		{
		}

		public StatementBlock ElseStatement { get; set; }

		public RemoveStatement EndIfStatement { get; set; }

		public List<ConditionStatement> ElseIfStatements { get; } = new List<ConditionStatement>();

		internal override void ExecuteCommand(StringBuilder result, string document, ref int documentPosition, IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment)
		{
			var conditionResult = false;
			try
			{
				AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);
				// Moves past the header so that the body starts right after it.
				documentPosition = EndPosition + 1;
				conditionResult = GetConditionResult(scriptEnvironment, expressionEnvironment);
			}
			catch
			{
				scriptEnvironment.SetErrorTokenIndex(TokenIndex);
				throw;
			}

			if (conditionResult)
			{
				base.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
				// Body text after its last nested statement is copied up to the next branch
				// marker: the first else-if, else the else, else the end-if.
				AppendToResult(result, document, documentPosition, getNextStatementStartPosition(null) - 1, scriptEnvironment);

				documentPosition = EndIfStatement.StartPosition;
			}
			else
			{
				var conditionProcessed = false;
				foreach (var elseIfStatement in ElseIfStatements)
				{
					try
					{
						conditionResult = elseIfStatement.GetConditionResult(scriptEnvironment, expressionEnvironment);
					}
					catch
					{
						// A failing else-if condition is also reported against this if statement's
						// token, not the else-if's.
						scriptEnvironment.SetErrorTokenIndex(TokenIndex);
						throw;
					}

					if (conditionResult)
					{
						documentPosition = elseIfStatement.EndPosition + 1;
						elseIfStatement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
						AppendToResult(result, document, documentPosition, getNextStatementStartPosition(elseIfStatement) - 1, scriptEnvironment);

						documentPosition = EndIfStatement.StartPosition;
						conditionProcessed = true;
						break;
					}
				}

				if (!conditionProcessed && ElseStatement != null)
				{
					// The else block runs from just after its header. No jump to EndIfStatement is
					// made here, so the else block's ExecuteCommand decides where the position
					// ends up.
					documentPosition = ElseStatement.EndPosition + 1;
					ElseStatement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
				}

				if (!conditionProcessed && ElseStatement == null)
				{
					// With no matching branch and no else, all the branch text is skipped.
					documentPosition = EndIfStatement.StartPosition;
				}
			}

			EndIfStatement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
		}

		public override bool IsParallelExecutionSupported()
		{
			if (isParallelExecutionSupported == null)
				isParallelExecutionSupported = base.IsParallelExecutionSupported()
					&& (ElseIfStatements?.All(s => s.IsParallelExecutionSupported()) ?? true)
					&& (ElseStatement?.IsParallelExecutionSupported() ?? true);

			return isParallelExecutionSupported.Value;
		}

		public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
		{
			var result = base.GetAccessedVariableNames(scriptEnvironment);
			foreach (var elseIfStatement in ElseIfStatements)
			{
				result = result.Merge(elseIfStatement?.GetAccessedVariableNames(scriptEnvironment));
			}

			return result.Merge(ElseStatement?.GetAccessedVariableNames(scriptEnvironment));
		}

		/// <summary>
		/// Returns the start of the marker that follows the given branch, where null stands for the
		/// if body itself. For else-ifs [A, B] and no else: null gives A, A gives B, and B gives
		/// the end-if.
		/// </summary>
		private int getNextStatementStartPosition(Statement currentStatement)
		{
			Statement nextStatement;
			if (currentStatement == null)
			{
				nextStatement = ElseIfStatements.FirstOrDefault();
				if (nextStatement == null) nextStatement = ElseStatement;
				if (nextStatement == null) nextStatement = EndIfStatement;
			}
			else
			{
				if (currentStatement is ConditionStatement elseIfStatemet && (ElseIfStatements.IndexOf(elseIfStatemet) + 1) < ElseIfStatements.Count)
					nextStatement = ElseIfStatements[ElseIfStatements.IndexOf(elseIfStatemet) + 1];
				else
				{
					nextStatement = ElseStatement;
					if (nextStatement == null) nextStatement = EndIfStatement;
				}
			}

			return nextStatement.StartPosition;
		}
	}
}
