/*
 * Renders a token array as a numbered listing, one line per token, indented by block nesting, and
 * marks the failing token with the exception message below it. The caller's converter turns each
 * token's text into printable form before it is written.
 */
using System;
using System.Text;

using welvanix.core.framework.report.services.reportGenerator.scriptEngine;

namespace welvanix.core.framework.report.extensions
{
    /// <summary>
    /// Provides extension methods used for script tokens.
    /// </summary>
    internal static class ScriptTokenExtension
    {
        /// <summary>
        /// Builds a script message.
        /// </summary>
        /// <param name="tokens">Script tokens.</param>
        /// <param name="tokenIndex">Token index.</param>
        /// <param name="expressionConverter">Expression converter.</param>
        /// <param name="e">Exception.</param>
        /// <returns>Script message.</returns>
        public static string BuildScriptMessage(this Token[] tokens, int tokenIndex, Func<String, string> expressionConverter, Exception e)
        {
            StringBuilder result = new StringBuilder();

            // Nesting depth, 4 spaces per level; unbalanced end tokens can drive it negative, so
            // each use clamps it at zero.
            int currentIndentLevel = 0;

            for (int tokenIndex2 = 0; tokenIndex2 < tokens.Length; tokenIndex2++)
            {
                switch (tokens[tokenIndex2].Type)
                {
                    // Closing tokens and Else/ElseIf step out before printing, so they align with
                    // their opening token.
                    case TokenType.EndBlock:
                    case TokenType.EndBackgroundTableCell:
                    case TokenType.EndBackgroundParagraph:
                    case TokenType.EndBackground:
                    case TokenType.EndColor:
                    case TokenType.EndLoop:
                    case TokenType.EndIf:
                    case TokenType.Else:
                    case TokenType.ElseIf:
                        currentIndentLevel--;
                        break;
                }

                // The prefix is "(", the index padded to 3, ") ", the type right-aligned to 22,
                // then ": ", which is 30 characters in all.
                result.AppendLine(
                    $"({tokenIndex2,3}) {tokens[tokenIndex2].Type,22}: {string.Empty.PadLeft(Math.Max(0, currentIndentLevel) * 4, ' ')}{expressionConverter(tokens[tokenIndex2].Text)}");

                // Padding by 30 plus the indent puts the carets under the token's text.
                if ((e != null) && (tokenIndex2 == tokenIndex))
                    result.AppendLine(string.Empty.PadRight(30 + (Math.Max(0, currentIndentLevel) * 4), ' ') + "^^^ " + e.Message);

                switch (tokens[tokenIndex2].Type)
                {
                    // Opening tokens step in after printing. Else/ElseIf step back in here, so an
                    // If, Value, Else, Value, EndIf sequence prints at indents 0, 4, 0, 4, 0.
                    case TokenType.Block:
                    case TokenType.BackgroundTableCell:
                    case TokenType.BackgroundParagraph:
                    case TokenType.Background:
                    case TokenType.Color:
                    case TokenType.While:
                    case TokenType.ForEach:
                    case TokenType.Else:
                    case TokenType.ElseIf:
                    case TokenType.If:
                        currentIndentLevel++;
                        break;
                }
            }

            return result.ToString();
        }
    }
}
