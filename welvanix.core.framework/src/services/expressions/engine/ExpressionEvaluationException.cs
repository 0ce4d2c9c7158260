/*
 * Error raised while evaluating a compiled expression. The node-based constructor takes the span
 * from the failing Expression but passes null as text; ExpressionText has a public setter, so the
 * text can be filled in later.
 */
using System;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    [Serializable]
    public class ExpressionEvaluationException : ExpressionException
    {
        public ExpressionEvaluationException(string message, Expression expression, Exception innerException = null)
            : this(message, null, expression.StartPosition, expression.EndPosition, innerException)
        {
        }

        public ExpressionEvaluationException(string message, string expressionText, int errorStartPosition, int errorEndPosition = -1, Exception innerException = null)
            : base(message, expressionText, errorStartPosition, errorEndPosition, innerException)
        {
        }
    }
}
