using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	/// <summary>
	/// The internal statement for status declarations.
	/// </summary>
	internal sealed class StatusStatement : Statement
	{
		/// <summary>
		/// Gets or sets the expression that represents the status.
		/// </summary>
		public string Expression { get; set; }

		/// <summary>
		/// Initializes a new instance of the internal statement.
		/// </summary>
		/// <param name="startPosition">Zero-based start position of the statement string within the document string.</param>
		/// <param name="endPosition">Zero-based end position of the statement string within the document string.</param>
		/// <param name="tokenIndex">Zero-based index of the token that represents the statement.</param>
		public StatusStatement(int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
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
			// The outer handler marks this statement as failing for anything the inner handler
			// does not swallow, such as errors from copying the preceding document text.
			try
			{
				AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);

				// Retrieve string data for status
				try
				{
					// The expression must yield a list whose first element is a list of strings
					// and whose second is a list of format parameters; any other shape throws and
					// is only logged below.
					IList values = (IList)scriptEnvironment.GetExpression(Expression).EvaluateValue(expressionEnvironment);
					IList strings = (IList)values[0];
					IList parameters = (IList)values[1];

					Dictionary<string, string> stringMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

					// Non-string entries are skipped. Each entry is split at its first colon into
					// key and text, so "de:Seite {0}" maps "de" to "Seite {0}".
					foreach (string str in strings.OfType<string>())
					{
						int indexOfColon = str.IndexOf(':');
						// Entries with no colon, a leading colon or nothing after the colon are
						// ignored. A repeated key overwrites the earlier one, and keys match
						// regardless of case.
						if (indexOfColon > 0 && indexOfColon + 1 < str.Length)
						{
							stringMap[str.Substring(0, indexOfColon)] = str.Substring(indexOfColon + 1);
						}
					}

					LanguageStringData data = new LanguageStringData() { Strings = stringMap, Parameters = parameters.Cast<object>().ToArray() };
					scriptEnvironment.SetStatus(data);
				}
				catch (Exception exception)
				{
					// A bad status expression only logs a warning and never aborts report
					// generation.
					scriptEnvironment.LogMessage(framework.constants.logging.LogLevel.Warning, GetType().Name, "Error while setting report generating status: " + exception);
				}

				// Skips the statement text so it never appears in the output, even when the status
				// could not be set.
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
