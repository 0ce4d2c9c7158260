/*
 * Immutable record of one token: its kind, its text and the index of its first character in the
 * expression, with -1 used for keyword templates.
 */
namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class ExpressionToken
    {
        public TokenType TokenType { get; }
        public string TokenText { get; }
        public int TokenPosition { get; }

        public ExpressionToken(TokenType tokenType, string tokenText, int tokenPosition)
        {
            this.TokenType = tokenType;
            this.TokenText = tokenText;
            this.TokenPosition = tokenPosition;
        }

        /// <summary>
        /// Used in parse error messages, so a failing token shows its kind, position and text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} @ position {1} ('{2}')", TokenType, this.TokenPosition, this.TokenText);
        }
    }
}
