/*
 * Repeats a loop body once for each element of a list and binds each element to ElementName while
 * the body runs. The list expression may yield an IList or an int count, and a count n becomes the
 * indices 0 to n-1. The text before the loop header is copied first, then each body run is
 * appended, and the end-loop statement handles what follows. Iterations run in parallel batches
 * only when certain conditions all hold, and the output order still follows the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.data.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	internal sealed class ForEachStatement : LoopStatement
	{
		public ForEachStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
		{
		}

		public string ElementName { get; set; }

		public string ListExpression { get; set; }

		/// <summary>
		/// With the default "true" every element is visited. Any other text is evaluated as a
		/// boolean before each element and also rules out parallel execution.
		/// </summary>
		public string ContinueExpression { get; set; } = "true";

		internal override void ExecuteCommand(StringBuilder result, string document, ref int documentPosition, IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment)
		{
			IList list = null;
			try
			{
				AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);

				var expression = scriptEnvironment.GetExpression(ListExpression);
				var listResult = expression.EvaluateValue(expressionEnvironment);
				// Any other result type, including null, leaves list null. In that case the body
				// is skipped, but the end-loop statement still runs.
				if (listResult is IList listInstance)
				{
					list = listInstance;
				}
				else if (listResult is int numberOfItems)
				{
					// For example, 3 becomes [0, 1, 2]. A negative count makes the List
					// constructor throw ArgumentOutOfRangeException, which the catch below reports
					// against this loop's token.
					var numberList= new List<int>(numberOfItems);
					for (var i = 0; i < numberOfItems; ++i)
					{
						numberList.Add(i);
					}

					list = numberList;
				}
			}
			catch
			{
				// Records this loop's token so the top-level error message points at the loop
				// header, then rethrows.
				scriptEnvironment.SetErrorTokenIndex(TokenIndex);
				throw;
			}

			if (list != null && list.Count > 0)
			{
				// The body starts right after the loop header.
				documentPosition = EndPosition + 1;
				// Parallel execution requires the default continue expression, more than ten
				// items, a body that supports it and the configuration switch, which defaults to
				// on.
				var executeInParallel = ContinueExpression.Equals("true", StringComparison.OrdinalIgnoreCase) 
					&& list.Count  > 10
					&& IsParallelExecutionSupported()
					&& scriptEnvironment.GetConfigurationValue("report.generation.loop.enableParallelExecution", true);
				if (executeInParallel)
				{
					// The base call covers only the body, so the element name that this class's
					// override adds is not counted here.
					var accessedVariables = base.GetAccessedVariableNames(scriptEnvironment) ?? new Dictionary<string, bool>();   
					// Parallel execution is rejected if any variable already in the environment is
					// reported by the body with a true flag.
					executeInParallel = expressionEnvironment.GetVariableNames().All(variableName => !accessedVariables.TryGetValue(variableName, out bool accessed) || !accessed); //no transient variables can be accessed
				}

				if (executeInParallel)
				{
					parallelExecute(result, document, documentPosition, scriptEnvironment, expressionEnvironment, list);
				}
				else
				{
					sequentialExecute(result, document, documentPosition, scriptEnvironment, expressionEnvironment, list);
				}
				
				// The parallel path never sets the element on the shared environment, so this
				// removal only matters after a sequential run.
				expressionEnvironment.RemoveVariable(ElementName);
			}

			// Jumps to the end-loop marker whether or not the body ran, and lets it process the
			// text from there.
			documentPosition = EndLoopStatement.StartPosition;
			EndLoopStatement.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
		}

		private void parallelExecute(StringBuilder result, string document, int documentPosition, IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment, IList list)
		{
			// Work is split into batches of at most ProcessorCount * 50 items. With 8 cores and
			// 1,000 items that gives batches of 400, 400 and 200. Each batch finishes before its
			// parts are appended in index order.
			var batchSize = Math.Min(list.Count, Environment.ProcessorCount * 50);
			var startIndex = 0;
			while (startIndex < list.Count)
			{
				var currentBatchSize = Math.Min(batchSize, list.Count - startIndex);
				var start = startIndex;
				var itemResults = new StringBuilder[currentBatchSize];
				Parallel.For(startIndex, startIndex + currentBatchSize, index =>
				{
					var item = list[index];
					// Each iteration needs its own position copy because ExecuteCommand advances
					// it by ref.
					var currentDocumentPosition = documentPosition;
					var resultPart = new StringBuilder();
					// A per-item copy of the environment lets each iteration bind ElementName
					// without overwriting the others.
					var expressionEnvironmentCopy = new ExpressionEvaluationEnvironment(expressionEnvironment, true, true, true, true);
					expressionEnvironmentCopy.SetVariableValue(new ExpressionVariableData(ElementName, item));
					base.ExecuteCommand(resultPart, document, ref currentDocumentPosition, scriptEnvironment, expressionEnvironmentCopy);
					AppendToResult(resultPart, document, currentDocumentPosition, EndLoopStatement.StartPosition - 1, scriptEnvironment);
					itemResults[index - start] = resultPart;
				});

				foreach (var itemResult in itemResults)
				{
					result.Append(itemResult);
				}

				// Adding the full batchSize is enough, because the last, shorter batch pushes
				// startIndex past list.Count and ends the loop.
				startIndex += batchSize;
			}
		}

		private void sequentialExecute(StringBuilder result, string document, int documentPosition, IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment, IList list)
		{
			var originalDocumentPosition = documentPosition;
			foreach (var element in list)
			{
				// The condition is checked before each element, while the previous element is
				// still bound. A false result stops the loop without running that element.
				if (!scriptEnvironment.GetExpression(ContinueExpression).EvaluateBoolValue(expressionEnvironment)) return;

				expressionEnvironment.SetVariableValue(new ExpressionVariableData(ElementName, element));
				// Every element restarts the body from the same position, just after the header.
				documentPosition = originalDocumentPosition;
				base.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
				AppendToResult(result, document, documentPosition, EndLoopStatement.StartPosition - 1, scriptEnvironment);
			}
		}

		public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
		{
			// The loop variable is flagged true and merged with the body's variables and those
			// read by the list expression.
			var result = new Dictionary<string, bool> { { ElementName, true } };
			var bodyVariables = base.GetAccessedVariableNames(scriptEnvironment);
			if (bodyVariables != null)
			{
				result = result.Merge(bodyVariables);
			}
			return result.Merge(scriptEnvironment.GetExpression(ListExpression).GetAccessedVariableNames());
		}
	}
}
