/*
 * Error raised while compiling expression text into a tree; it carries the text and an error span,
 * whose end defaults to -1 so that only a single caret is shown.
 */
using System;

namespace welvanix.core.framework.services.expressions.engine
{
    [Serializable]
    public class ExpressionCompilerException : ExpressionException
    {
        public ExpressionCompilerException(string message, string expressionText, int errorStartPosition, int errorEndPosition = -1, Exception innerException = null)
            : base(message, expressionText, errorStartPosition, errorEndPosition, innerException)
        {
        }
    }
}
