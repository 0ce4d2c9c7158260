/*
 * Base for compiler and evaluation errors. It stores the expression text and an error span, and
 * its message shows the text on its own line with a marker beneath the span.
 */
using System;
using System.Text;

namespace welvanix.core.framework.services.expressions.engine
{
    [Serializable]
    public abstract class ExpressionException : Exception
    {
        public string ExpressionText { get; set; }
        public int ErrorStartPosition { get; }
        public int ErrorEndPosition { get; }

        protected ExpressionException(string message, string expressionText, int errorStartPosition, int errorEndPosition = -1, Exception innerException = null)
            : base(message, innerException)
        {
            ExpressionText = expressionText;
            ErrorStartPosition = errorStartPosition;
            ErrorEndPosition = errorEndPosition;
        }

        /// <summary>
        /// The marker line starts with ErrorStartPosition spaces and a caret. When the end lies
        /// past the start, tildes and a second caret follow. For start 2 and end 6, tildes are
        /// added for i = 3 and 4, giving two spaces, ^~~^, with carets at columns 2 and 5. For the
        /// default end of -1, only one caret is shown.
        /// </summary>
        public override string Message
        {
            get
            {
                var pointerLineBuilder = new StringBuilder();
                for (var i = 0; i < ErrorStartPosition; i++)
                {
                    pointerLineBuilder.Append(' ');
                }

                pointerLineBuilder.Append('^');

                if (ErrorEndPosition > ErrorStartPosition)
                {
                    for (var i = ErrorStartPosition + 1; i < ErrorEndPosition - 1; i++)
                    {
                        pointerLineBuilder.Append('~');
                    }

                    pointerLineBuilder.Append('^');
                }

                return string.Format("Error: {0}{1}{2}{1}{3}", base.Message, Environment.NewLine, ExpressionText, pointerLineBuilder);
            }
        }
    }
}
