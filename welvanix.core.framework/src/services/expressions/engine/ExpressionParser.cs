/*
 * Turns an expression string into a flat list of tokens. ParseExpression resets the shared
 * position counter and reader, then calls readNextToken repeatedly. readNextToken peeks a
 * lowercased character to choose the token kind, then consumes characters through
 * readNextCharacter; readStringTokenText reads quoted constants. Because position counts consumed
 * characters, each token records the index of its first non-space character, and errors report
 * that index together with the full text. The list always ends with an EndOfInput token, and all
 * three fields hold per-call state, so an instance parses one expression at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class ExpressionParser : ExpressionCharSets
    {
        /// <summary>
        /// A '\0' counts as the end of the input: at the start of a token it yields EndOfInput, and
        /// inside a quoted string it stops the scan.
        /// </summary>
        private const char NullCharacter = '\0';
        private const char EndOfStream = '\uFFFF';

        /// <summary>
        /// Kept only so that ExpressionCompilerException can report the whole expression next to
        /// the failing index.
        /// </summary>
        private string expressionText;
        /// <summary>
        /// Number of characters consumed so far and the index of the next unread one; only
        /// consuming reads advance it.
        /// </summary>
        private int position;
        /// <summary>
        /// Shared by every read method and valid only inside the using block of ParseExpression.
        /// </summary>
        private StringReader reader;

        /// <summary>
        /// Parses the specified expression and splits it into <see cref="ExpressionToken"/> instances.
        /// </summary>
        /// <param name="expression">The expression string to parse.</param>
        /// <returns>Enumeration of <see cref="ExpressionToken"/> instances.</returns>
        public IEnumerable<ExpressionToken> ParseExpression(string expression)
        {
            var expressionTokens = new List<ExpressionToken>();
            // The instance keeps position between calls, so without this reset the tokens of a
            // second expression would carry shifted positions.
            position = 0;
            this.expressionText = expression;
            using (reader = new StringReader(expression))
            {
                // The first token is read before the loop, so an empty or all-whitespace
                // expression yields only the EndOfInput token.
                var token = readNextToken();
                while (token.TokenType != TokenType.EndOfInput)
                {
                    expressionTokens.Add(token);
                    token = readNextToken();
                    // An Unknown token read inside the loop stops parsing before it is added; the
                    // message uses ExpressionToken.ToString, which shows kind, position and text.
                    if (token.TokenType == TokenType.Unknown)
                    {
                        throw new ExpressionCompilerException("unknown token: " + token, expressionText, token.TokenPosition);
                    }
                }
                // The EndOfInput token stays as the last entry and acts as a terminator for the
                // consumer of the list.
                expressionTokens.Add(token);
            }
            return expressionTokens;
        }

        /// <summary>
        /// Reads the next token from the input stream.
        /// </summary>
        /// <returns> The token read from the input stream (or <see cref="TokenType.EndOfInput"/> </returns>
        private ExpressionToken readNextToken()
        {
            // The kind is chosen from a lowercased peek that consumes nothing; the consuming reads
            // below return the original case, so token text keeps the case as written.
            var nextCharacter = readNextCharacter(false, true);

            // Whitespace between tokens is consumed one character at a time and never becomes part
            // of a token.
            while (char.IsWhiteSpace(nextCharacter))
            {
                readNextCharacter(true);
                nextCharacter = readNextCharacter(false, true);
            }

            var tokenType = TokenType.Unknown;
            var tokenText = new StringBuilder();
            // Taken after the whitespace is skipped, so it is the index of the token's first
            // character: for "  x" it is 2.
            var tokenStartPosition = position;

            switch (nextCharacter)
            {
                case NullCharacter:
                case EndOfStream:
                    tokenType = TokenType.EndOfInput;
                    break;
                // The opening quote is consumed and appended. readStringTokenText consumes the
                // terminator without appending it, so the closing '"' is appended here.
                case '"':
                    tokenText.Append(readNextCharacter(true));
                    this.readStringTokenText(tokenText, '"');
                    tokenText.Append('"');
                    tokenType = TokenType.Value;
                    break;
                // Strings delimited by '’' or by an apostrophe get double-quote delimiters, so
                // every string Value token starts and ends with '"' whichever quote was used: 'ab'
                // gives "ab".
                case '’':
                    readNextCharacter(true);
                    tokenText.Append('"');
                    this.readStringTokenText(tokenText, '’');
                    tokenText.Append('"');
                    tokenType = TokenType.Value;
                    break;
                case '\'':
                    readNextCharacter(true);
                    tokenText.Append('"');
                    this.readStringTokenText(tokenText, '\'');
                    tokenText.Append('"');
                    tokenType = TokenType.Value;
                    break;
                case '(':
                    tokenText.Append(readNextCharacter(true));
                    tokenType = TokenType.BracketOpen;
                    break;
                case ')':
                    tokenText.Append(readNextCharacter(true));
                    tokenType = TokenType.BracketClose;
                    break;
                case '[':
                    tokenText.Append(readNextCharacter(true));
                    tokenType = TokenType.ListBegin;
                    break;
                case ']':
                    tokenText.Append(readNextCharacter(true));
                    tokenType = TokenType.ListEnd;
                    break;
                case '{':
                    tokenText.Append(readNextCharacter(true));
                    tokenType = TokenType.ExpressionBegin;
                    break;
                case '}':
                    readNextCharacter(true);
                    tokenText.Append(nextCharacter);
                    tokenType = TokenType.ExpressionEnd;
                    break;
                // A '?' on its own is the condition operator; directly followed by '?' or '^' it
                // forms the two-character operator "??" or "?^".
                case '?':
                    readNextCharacter(true);
                    tokenText.Append(nextCharacter);

                    // This peek is not lowercased, so only the exact characters compared below
                    // extend the token.
                    var nextTokenCharacters = readNextCharacter(false, false);
                    if (nextTokenCharacters == '?')
                    {
                        tokenText.Append(readNextCharacter(true));
                        tokenType = TokenType.Operator;
                    }
                    else if (nextTokenCharacters == '^')
                    {
                        tokenText.Append(readNextCharacter(true));
                        tokenType = TokenType.Operator;
                    }
                    else
                    {
                        tokenType = TokenType.ConditionOperator;
                    }

                    break;
                // '^' is an operator by itself, and becomes "^?" when a '?' follows at once; the
                // keyword "in" is rewritten to this same "^?" text.
                case '^':
                    readNextCharacter(true);
                    tokenText.Append(nextCharacter);
                    if (readNextCharacter(false, false) == '?')
                    {
                        tokenText.Append(readNextCharacter(true));
                    }
                    tokenType = TokenType.Operator;
                    break;
                // ':' directly followed by '=' becomes the Operator ":="; a lone ':' becomes a
                // ConditionSeparator token.
                case ':':
                    readNextCharacter(true);

                    var nextTokenCharacter = readNextCharacter(false);
                    if (nextTokenCharacter == '=')
                    {
                        readNextCharacter(true);
                        tokenText.Append(":=");
                        tokenType = TokenType.Operator;
                    }
                    else
                    {
                        tokenText.Append(':');
                        tokenType = TokenType.ConditionSeparator;
                    }

                    break;
                case ',':
                    tokenText.Append(readNextCharacter(true));
                    tokenType = TokenType.Separator;
                    break;
                default:
                    // Numbers, operators and identifiers are tried in this order, so a character
                    // found in more than one set is taken by the first branch that matches.
                    if (NumberCharacterSet.Contains(nextCharacter))
                    {
                        tokenText.Append(readNextCharacter(true));
                        // After a leading '0', one character from NumberFormatCharacterSet is
                        // taken before the remaining characters; the test uses the lowercased
                        // peek.
                        if (nextCharacter == '0' && NumberFormatCharacterSet.Contains(readNextCharacter(false, true)))
                        {
                            tokenText.Append(readNextCharacter(true));
                        }
                        // Number text is consumed greedily while the lowercased next character is
                        // in ExtendedNumberCharacterSet; nothing here checks that the result is a
                        // valid number.
                        while (ExtendedNumberCharacterSet.Contains(readNextCharacter(false, true)))
                        {
                            tokenText.Append(readNextCharacter(true));
                        }
                        tokenType = TokenType.Value;
                    }
                    else if (OperatorCharacterSet.Contains(nextCharacter))
                    {
                        tokenText.Append(readNextCharacter(true));
                        // Consecutive operator characters are gathered greedily into one Operator
                        // token, with no check that the combination is meaningful; this peek is
                        // not lowercased.
                        while (OperatorCharacterSet.Contains(readNextCharacter(false)))
                        {
                            tokenText.Append(readNextCharacter(true));
                        }
                        tokenType = TokenType.Operator;
                    }
                    else if (IdentifierCharacterSet.Contains(nextCharacter))
                    {
                        tokenText.Append(readNextCharacter(true));
                        while (ExtendedIdentifierCharacterSet.Contains(readNextCharacter(false, true)))
                        {
                            tokenText.Append(readNextCharacter(true));
                        }
                        // Only the lookup key is lowercased, so "AND", "And" and "and" all become
                        // the Operator "&&", while other identifiers keep their original case.
                        if (KeyWordMapping.TryGetValue(tokenText.ToString().ToLower(), out var keyWordMapping))
                        {
                            // Clearing the builder replaces the written word with the mapped text;
                            // the token keeps its own start position, not the template's -1.
                            tokenText.Length = 0;
                            tokenText.Append(keyWordMapping.TokenText);
                            tokenType = keyWordMapping.TokenType;
                        }
                        else
                        {
                            tokenType = TokenType.Identifier;
                        }
                    }
                    else
                    {
                        // Any other character is consumed on its own and left as an Unknown token,
                        // so each call still advances at least one character.
                        tokenText.Append(readNextCharacter(true));
                    }
                    break;
            }
            return new ExpressionToken(tokenType, tokenText.ToString(), tokenStartPosition);
        }

        /// <summary>
        /// Word operators and the symbolic text they are rewritten to. Keys are lowercase to match
        /// the lowercased lookup, and only TokenType and TokenText of these templates are read.
        /// </summary>
        private static readonly Dictionary<string, ExpressionToken> KeyWordMapping = new Dictionary<string, ExpressionToken>
        {
            { "and", new ExpressionToken(TokenType.Operator, "&&", -1) },
            { "not", new ExpressionToken(TokenType.Operator, "!", -1) },
            { "or", new ExpressionToken(TokenType.Operator, "||", -1) },
            { "in", new ExpressionToken(TokenType.Operator, "^?", -1) },
        };

        /// <summary>
        /// Reads from just after an opening delimiter up to the matching terminator and appends the
        /// content with escapes resolved. The terminator is consumed but not appended, and any
        /// opening quote must already be in the builder.
        /// </summary>
        private void readStringTokenText(StringBuilder tokenText, char stringTerminatingCharacter)
        {
            bool escapeCharacterEncountered = false;

            char nextStringCharacter = readNextCharacter(true);
            // The loop ends at an unescaped terminator, at '\0' or at the end of the input; an
            // escaped terminator is appended like any other character, so 'it\'s' yields it's.
            while ((nextStringCharacter != stringTerminatingCharacter || escapeCharacterEncountered) && nextStringCharacter != NullCharacter && nextStringCharacter != EndOfStream)
            {
                if (escapeCharacterEncountered)
                {
                    switch (nextStringCharacter)
                    {
                        case '\\':
                            tokenText.Append('\\');
                            break;
                        case 'n':
                            tokenText.Append('\n');
                            break;
                        case '\'':
                            tokenText.Append('\'');
                            break;
                        case '"':
                            tokenText.Append('"');
                            break;
                        // An escaped 'r' appends nothing, so a backslash followed by r disappears
                        // from the text, while an escaped 'n' yields a line feed.
                        case 'r':
                            break;
                        default:
                            // position - 1 is the index of the character just consumed after the
                            // backslash.
                            throw new ExpressionCompilerException("unknown escape character '" + nextStringCharacter + "'", expressionText, position - 1);
                    }
                    escapeCharacterEncountered = false;
                }
                else
                {
                    // The assignment records whether this character starts an escape; the
                    // backslash itself is never appended, only the result of the character after
                    // it.
                    if ((escapeCharacterEncountered = (nextStringCharacter == '\\')) == false)
                    {
                        tokenText.Append(nextStringCharacter);
                    }
                }
                nextStringCharacter = readNextCharacter(true);
            }

            // The loop also ends at '\0' or at the end of the input, so a value such as "abc with
            // no closing quote reaches this error.
            if (nextStringCharacter != stringTerminatingCharacter)
            {
                throw new ExpressionCompilerException("missing string constant close " + stringTerminatingCharacter, expressionText, position - 1);
            }
        }

        /// <summary>
        /// Every access to the reader goes through here: consuming reads advance position and peeks
        /// do not, and lowerCase changes only the returned character.
        /// </summary>
        private char readNextCharacter(bool removeFromInputStream, bool lowerCase = false)
        {
            // Read and Peek both return -1 at the end of the input, which the cast turns into
            // EndOfStream; a consuming read at that point still advances position.
            char result = (char)(removeFromInputStream ? reader.Read() : reader.Peek());
            if (removeFromInputStream)
            {
                position += 1;
            }
            if (lowerCase == false)
            {
                return result;
            }
            return Char.ToLower(result);
        }
    }
}
