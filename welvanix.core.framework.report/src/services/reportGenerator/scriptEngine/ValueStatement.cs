/*
 * Writes an expression's value into the report. The template text before the statement is flushed
 * first, then the evaluated value is passed through the converter given at construction. Finally
 * the position moves past the statement.
 */
using System;
using System.Collections.Generic;
using System.Text;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
    internal sealed class ValueStatement : Statement
    {
        public string Expression { get; set; }

        public ValueStatement(Func<string, string> valueConverter,
                              int startPosition,
                              int endPosition,
                              int tokenIndex) : base(startPosition, endPosition, tokenIndex)
        {
            this.valueConverter = valueConverter;
        }

        #region Base implementation

        internal override void ExecuteCommand(StringBuilder result, string document, ref int documentPosition, IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment)
        {
            try
            {
                // The end of StartPosition - 1 stops the copy just before the directive. If the
                // position is already at StartPosition, nothing is copied.
                AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);

                // A null result reaches the converter as null, not as an empty string.
                var value = scriptEnvironment.GetExpression(Expression).EvaluateValue(expressionEnvironment)?.ToString();
                result.Append(valueConverter(value));

                documentPosition = EndPosition + 1;
            }
            catch
            {
                // Records the failing token, then rethrows with a bare throw so the original
                // exception and stack trace are kept.
                scriptEnvironment.SetErrorTokenIndex(TokenIndex);
                throw;
            }
        }

        public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
        {
            return scriptEnvironment.GetExpression(Expression).GetAccessedVariableNames();
        }

        #endregion

        #region Private members

        private readonly Func<string, string> valueConverter;

        #endregion
    }
}
