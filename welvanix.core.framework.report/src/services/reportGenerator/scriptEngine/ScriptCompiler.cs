/*
 * Turns a report template into a statement tree that is later run against data. parseDocument
 * finds each tag, including its closing brace, and classifies it by prefix. compileDocument then
 * walks the resulting token array recursively. Each nesting level shares the token index and the
 * document search position by ref, so a nested block consumes its own tokens and its caller
 * resumes at the matching end tag. Call tags are broken into a result variable, a procedure name
 * and argument expressions by getCallProcedureData and getExpression. Compile wraps the whole run,
 * logging either the compiled script or the failure and the token reached.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.report.extensions;
using welvanix.core.framework.services;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
    /// <summary>
    /// Compiles a template into a statement tree: tags start with "{#" and end at the first "}" not
    /// balanced by an earlier "{" inside the tag.
    /// </summary>
    internal sealed class ScriptCompiler
    {
        /// <summary>
        /// clone is handed to every CallScriptProcedureStatement this compiler creates. logger is
        /// used only for the compile messages in Compile; the logger parameter of Compile goes to
        /// the DocumentStatement instead.
        /// </summary>
        public ScriptCompiler(Func<object, object> clone, ILogger logger)
        {
            this.clone = clone;
            this.logger = logger;
        }

        #region Interface for ReportGenerator

        /// <summary>
        /// Returns null instead of throwing when compilation fails; the error and the token reached
        /// are logged.
        /// </summary>
        public IDocumentScript Compile(ServiceManager serviceManager, string scriptName, string document, IConfigurationHandler globalConfigurationHandler, IConfigurationHandler reportConfigurationHandler, ILogger logger, Action<framework.data.localization.LanguageStringData> setStatus, Func<string, string> expressionConverter, Func<string, string> valueConverter, Dictionary<string, ScriptProcedureData> scriptProcedures, Func<string, int, string> setColor, SetBackgroundColor setBackground, Func<string, string> cleanupResultPart, bool emptyEndToken)
        {
            // Tokenizing runs before the try block, so an exception thrown while splitting the
            // document reaches the caller instead of becoming a logged null result.
            var tokens = parseDocument(document);

            // The root statement receives the token array, the document text and the runtime
            // callbacks. compileDocument only appends to its NestedStatements and returns the same
            // instance, which is why the cast below holds.
            var documentStatement = new DocumentStatement(serviceManager, tokens, document, globalConfigurationHandler, reportConfigurationHandler, logger, setStatus, scriptProcedures, setColor, setBackground, cleanupResultPart);

            // Declared outside the try so the catch block can report how far compilation got. It
            // is advanced by every recursion level through ref.
            var tokenIndex = 0;
            // This is the search origin for locating each tag's text in the document; it starts at
            // 0 and only ever moves forward.
            var documentStartPosition = 0;

            try
            {
                // The root block spans the whole document and has no termination types, so it
                // consumes every token; a stray end tag at this level throws.
                var compiledDocument = (DocumentStatement)compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, document.Length - 1, documentStatement, new TokenType[]{});

                // A null exception tells BuildScriptMessage to render the compiled script without
                // an error marker; TrimEnd drops the trailing line break after the token listing.
                this.logger?.Debug(nameof(ScriptCompiler), "Compiled script " + scriptName + ":" + (Environment.NewLine + tokens.BuildScriptMessage(tokenIndex, expressionConverter, null)).TrimEnd());

                return compiledDocument;
            }
            catch (Exception exc)
            {
                // tokenIndex still points at the token whose handling threw, so the message can
                // show where compilation stopped.
                this.logger?.Error(nameof(ScriptCompiler), "Failed to compile script " + scriptName + ":" + (Environment.NewLine + tokens.BuildScriptMessage(tokenIndex, expressionConverter, exc)).TrimEnd());
            }

            // Only reached after the catch block, because a successful compile returns inside the
            // try.
            return null;
        }

        #endregion

        #region Script parsing

        /// <summary>
        /// Splits the document into tag tokens only; plain text between tags is not tokenized and
        /// is later copied by position.
        /// </summary>
        private Token[] parseDocument(string document)
        {
            // Holds tag tokens only, in document order; text between tags never becomes a token.
            var tokens = new List<Token>();
            // An ordinal search compares characters exactly, without culture rules. When the
            // document has no start marker the loop is skipped and an empty array is returned.
            var startTokenIndex = document.IndexOf(Token.Start, StringComparison.Ordinal);
            while (startTokenIndex >= 0)
            {
                // Braces inside a tag nest, so "{#val {a}}" ends at the second "}", not the first.
                var nestLevel = 0;
                // Scanning starts after the start marker, so the marker's own characters are never
                // counted as nesting.
                var position = startTokenIndex + Token.Start.Length;
                var endTokenFound = false;
                // The loop ends either with position on the closing character of the tag or with
                // position past the end of the document.
                while (!endTokenFound && position < document.Length)
                {
                    switch (document[position])
                    {
                        case '{':
                            nestLevel++;
                            position++;
                            break;
                        case '}':
                            // A matched closing brace at level 0 does not advance position, so
                            // position stays on it and the substring below includes it.
                            if (nestLevel == 0)
                            {
                                endTokenFound = true;
                            }
                            else
                            {
                                nestLevel--;
                                position++;
                            }
                            break;
                        default:
                            position++;
                            break;
                    }
                }

                // An unterminated final tag is dropped silently, together with any text after it.
                if (position >= document.Length)
                {
                    break;
                }

                // The length includes both ends. A tag starting at index 10 whose closing brace is
                // at 20 yields 11 characters.
                var tokenText = document.Substring(startTokenIndex, position - startTokenIndex + 1);
                // Strips the start and end markers, leaving only the keyword and its arguments for
                // prefix matching.
                var tokenContent = tokenText.Substring(Token.Start.Length, tokenText.Length - Token.Start.Length - Token.End.Length);

                // Unknown stays as the type when no prefix matches; compileDocument rejects such a
                // token with NotSupportedException.
                var statementToken = new Token
                                     {
                                         Text = tokenText,
                                         Type = TokenType.Unknown
                                     };
                // The first matching prefix wins, so TokenTypes order matters:
                // "background-table-cell " and "background-paragraph " must be tested before
                // "background ". Trailing spaces are trimmed on both sides, so "endloop" also
                // matches "endloopX".
                foreach (var item in TokenTypes)
                {
                    // The length check keeps Substring in range when the content is shorter than a
                    // key.
                    if (tokenContent.Length >= item.Key.Length && tokenContent.Substring(0, item.Key.Length).TrimEnd().Equals(item.Key.TrimEnd(), StringComparison.Ordinal))
                    {
                        statementToken.Type = item.Value;
                        break;
                    }
                }
                // Unknown tokens are kept too, so the failure surfaces during compilation, where
                // it is logged with its position.
                tokens.Add(statementToken);

                // Searching resumes after the closing "}", so tags never overlap.
                startTokenIndex = document.IndexOf(Token.Start, position + 1, StringComparison.Ordinal);
            }

            // The array order matches the order of the tags in the document, which compileDocument
            // relies on when it searches forward.
            return tokens.ToArray();
        }

        /// <summary>
        /// Recursive descent that fills parentStatement until a token in terminationTokenTypes is
        /// reached, leaving tokenIndex on that token. documentStartPosition advances past each tag
        /// so identical tag texts resolve to their own occurrence.
        /// </summary>
        private Statement compileDocument(Token[] tokens, Func<string, string> expressionConverter, Func<string, string> valueConverter, bool emptyEndToken, ref int tokenIndex, string document, ref int documentStartPosition, int documentEndPosition, StatementBlock parentStatement, TokenType[] terminationTokenTypes)
        {
            // There are three ways out of the loop: the search position reaches
            // documentEndPosition, which stays document.Length - 1 at every level; the tokens run
            // out; or the current token ends this block. A terminating token is left unconsumed
            // for the caller.
            while (documentStartPosition < documentEndPosition &&
                   tokenIndex < tokens.Length &&
                   !terminationTokenTypes.Contains(tokens[tokenIndex].Type))
            {
                var token = tokens[tokenIndex];
                // Searching from documentStartPosition keeps tokens in document order; two equal
                // tags such as two "{#endif}" each map to the next occurrence.
                var tokenStartPosition = document.IndexOf(token.Text, documentStartPosition, StringComparison.Ordinal);
                // This is the inclusive index of the tag's closing character.
                var tokenEndPosition = tokenStartPosition + token.Text.Length - 1;

                // Moving past the tag here means the next IndexOf cannot find this same occurrence
                // again.
                documentStartPosition = tokenEndPosition + 1;

                // Stays null only for elif and else, which attach themselves to the enclosing
                // IfStatement instead of becoming a nested statement.
                Statement statement = null;

                switch (token.Type)
                {
                    case TokenType.If:
                        // A "\}" escape inside the tag body becomes a literal "}".
                        var ifExpression = token.Text.Substring(Token.Start.Length + Token.If.Length, token.Text.Length - Token.Start.Length - Token.If.Length - Token.End.Length).Replace("\\}", Token.End);
                        // The IfStatement is built after this increment, so it receives the index
                        // of the first token inside its body. Leaf statements receive their own
                        // tag's index.
                        tokenIndex++;
                        // Inside the nested call the IfStatement is the parent, so any elif or
                        // else tags met there attach to it. Only endif ends that call.
                        statement = compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new IfStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { ConditionExpression = expressionConverter(ifExpression.Trim()) }, new[] { TokenType.EndIf });
                        // The nested call stops at EndIf or at the end of the tokens; the second
                        // case means the if block was never closed.
                        if (tokenIndex >= tokens.Length ||
                            tokens[tokenIndex].Type != TokenType.EndIf)
                        {
                            throw new Exception("EndIf missing!");
                        }
                        // This locates the endif text in the document the same way the loop head
                        // does, then moves past it. The loop's final increment afterwards steps
                        // over the endif token.
                        token = tokens[tokenIndex];
                        tokenStartPosition = document.IndexOf(token.Text, documentStartPosition, StringComparison.Ordinal);
                        tokenEndPosition = tokenStartPosition + token.Text.Length - 1;
                        documentStartPosition = tokenEndPosition + 1;
                        ((IfStatement)statement).EndIfStatement = new RemoveStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { EmptyEndToken = emptyEndToken };
                        break;

                    // Only valid directly inside an if block, because the parent is cast to
                    // IfStatement.
                    case TokenType.ElseIf:
                        // This builds the condition text in the same way as for if, using the elif
                        // keyword length.
                        var elifExpression = token.Text.Substring(Token.Start.Length + Token.ElseIf.Length, token.Text.Length - Token.Start.Length - Token.ElseIf.Length - Token.End.Length).Replace("\\}", Token.End);
                        tokenIndex++;
                        ((IfStatement)parentStatement).ElseIfStatements.Add((ConditionStatement)compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new ConditionStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { ConditionExpression = expressionConverter(elifExpression.Trim()) }, new[] { TokenType.ElseIf, TokenType.Else, TokenType.EndIf }));
                        // Undoes the increment at the end of the loop so that the terminating
                        // elif, else or endif is processed next by this same loop.
                        tokenIndex--;
                        break;

                    case TokenType.Else:
                        // The else body starts at the token after the else tag, and that index is
                        // also what the StatementBlock records.
                        tokenIndex++;
                        ((IfStatement)parentStatement).ElseStatement = (StatementBlock)compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new StatementBlock(tokenStartPosition, tokenEndPosition, tokenIndex), new[] { TokenType.ElseIf, TokenType.Else, TokenType.EndIf });
                        // Same as for elif: the terminating token must be handled again by the
                        // enclosing if loop.
                        tokenIndex--;
                        break;

                    // An endif reached here has no matching if, because a matched one stops the
                    // nested call first.
                    case TokenType.EndIf:
                        // This exception and the other "wrong end" exceptions below are caught by
                        // Compile and logged along with the current tokenIndex.
                        throw new Exception("wrong endif");

                    case TokenType.Call:
                        // Strips the call keyword and markers. Escape handling happens here,
                        // before the body is split into arguments.
                        var scriptProcedure = token.Text.Substring(Token.Start.Length + Token.Call.Length, token.Text.Length - Token.Start.Length - Token.Call.Length - Token.End.Length).Replace("\\}", Token.End);

                        // The call body has the form "[result =] name(arg, ...)". Each argument is
                        // passed through expressionConverter.
                        getCallProcedureData(scriptProcedure, 0, expressionConverter, out var resultVariableName, out var callScriptProcedureName, out var expressions);
                        // The clone function is passed into the statement itself. The argument
                        // expressions have already been converted by getExpression.
                        statement = new CallScriptProcedureStatement(clone, tokenStartPosition, tokenEndPosition, tokenIndex) { ResultVariableName = resultVariableName, Name = callScriptProcedureName, ParameterValueExpressions = expressions };
                        break;

                    case TokenType.Result:
                        // Unlike most other tags, the result expression is passed to
                        // expressionConverter without being trimmed.
                        var resultExpression = token.Text.Substring(Token.Start.Length + Token.Result.Length, token.Text.Length - Token.Start.Length - Token.Result.Length - Token.End.Length).Replace("\\}", Token.End);
                        statement = new ResultStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { Expression = expressionConverter(resultExpression) };
                        break;

                    case TokenType.Set:
                        var expression = token.Text.Substring(Token.Start.Length + Token.Set.Length, token.Text.Length - Token.Start.Length - Token.Set.Length - Token.End.Length).Replace("\\}", Token.End);
                        // Splits on the first "="; a tag without "=" gives -1, and Substring then
                        // throws.
                        var equalsIndex = expression.IndexOf("=", StringComparison.Ordinal);
                        // For a body " x = a == b", Name is "x" and expressionConverter receives
                        // "a == b". Later "=" characters stay in the expression.
                        statement = new SetVariableStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { Name = expression.Substring(0, equalsIndex).Trim(), Expression = expressionConverter(expression.Substring(equalsIndex + 1).Trim()) };
                        break;

                    case TokenType.Logging:
                        var loggingExpression = token.Text.Substring(Token.Start.Length + Token.Logging.Length, token.Text.Length - Token.Start.Length - Token.Logging.Length - Token.End.Length).Replace("\\}", Token.End);
                        // The part before the first comma is the log name and the rest is the
                        // expression.
                        var loggingFileNameSeparatorIndex = loggingExpression.IndexOf(",", StringComparison.Ordinal);
                        // For "trace, a + b", Name is "trace" and the converted expression is "a +
                        // b". A body without a comma makes Substring throw, which Compile logs and
                        // turns into null.
                        statement = new LoggingStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { Name = loggingExpression.Substring(0, loggingFileNameSeparatorIndex).Trim(), Expression = expressionConverter(loggingExpression.Substring(loggingFileNameSeparatorIndex + 1).Trim()) };
                        break;
                    
                    case TokenType.Status:
                        var statusExpression = token.Text.Substring(Token.Start.Length + Token.Status.Length, token.Text.Length - Token.Start.Length - Token.Status.Length - Token.End.Length).Replace("\\}", Token.End);
                        // Status text is an expression, converted at compile time like the others.
                        statement = new StatusStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { Expression = expressionConverter(statusExpression.Trim()) };
                        break;

                    case TokenType.ForEach:
                        // The expression is converted before splitting, so the separators must
                        // survive expressionConverter.
                        var foreachExpression = expressionConverter(token.Text.Substring(Token.Start.Length + Token.ForEach.Length, token.Text.Length - Token.Start.Length - Token.ForEach.Length - Token.End.Length).Replace("\\}", Token.End));
                        // Forms are "elem, list" or "elem; list", with an optional "; continue" at
                        // the end. For "x, items; i < 3": Element "x", List "items", Continue "i <
                        // 3". Without a trailing ";" Continue is "true".
                        var parameterSeparatorIndex = foreachExpression.IndexOfAny(new[] { ',', ';' });
                        // When the only ";" is also the first separator, the two indices are
                        // equal. So "x; items" gives List "items" and Continue "true", and "x,
                        // items" has no ";" at all (-1).
                        var continueSeparatorIndex = foreachExpression.LastIndexOf(';');
                        tokenIndex++;
                        // A ForEachStatement ends only at EndLoop, which both the end-foreach and
                        // end-while keywords map to.
                        statement = compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new ForEachStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { ElementName = foreachExpression.Substring(0, parameterSeparatorIndex).Trim(), ListExpression = (continueSeparatorIndex == -1 || continueSeparatorIndex == parameterSeparatorIndex) ? foreachExpression.Substring(parameterSeparatorIndex + 1).Trim() : foreachExpression.Substring(parameterSeparatorIndex + 1, continueSeparatorIndex - parameterSeparatorIndex - 1).Trim(), ContinueExpression = (continueSeparatorIndex == -1 || continueSeparatorIndex == parameterSeparatorIndex) ? "true" : foreachExpression.Substring(continueSeparatorIndex + 1).Trim() }, new[] { TokenType.EndLoop });
                        // The nested call stops either at EndLoop or at the end of the tokens;
                        // only the first means the loop was closed.
                        if (tokenIndex >= tokens.Length ||
                            tokens[tokenIndex].Type != TokenType.EndLoop)
                        {
                            throw new Exception("EndLoop missing!");
                        }
                        // This finds the closing loop tag in the document and moves the search
                        // origin past it, as for endif.
                        token = tokens[tokenIndex];
                        tokenStartPosition = document.IndexOf(token.Text, documentStartPosition, StringComparison.Ordinal);
                        tokenEndPosition = tokenStartPosition + token.Text.Length - 1;
                        documentStartPosition = tokenEndPosition + 1;
                        ((LoopStatement)statement).EndLoopStatement = new RemoveStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { EmptyEndToken = emptyEndToken };
                        break;

                    case TokenType.While:
                        // The while condition text is trimmed before conversion, the same as for
                        // if.
                        var whileExpression = token.Text.Substring(Token.Start.Length + Token.While.Length, token.Text.Length - Token.Start.Length - Token.While.Length - Token.End.Length).Replace("\\}", Token.End);
                        tokenIndex++;
                        // The loop body is compiled until EndLoop, so a while can also be closed
                        // by an end-foreach tag, since both keywords map to that type.
                        statement = compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new WhileStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { ConditionExpression = expressionConverter(whileExpression.Trim()) }, new[] { TokenType.EndLoop });
                        if (tokenIndex >= tokens.Length ||
                            tokens[tokenIndex].Type != TokenType.EndLoop)
                        {
                            throw new Exception("EndLoop missing!");
                        }
                        token = tokens[tokenIndex];
                        tokenStartPosition = document.IndexOf(token.Text, documentStartPosition, StringComparison.Ordinal);
                        tokenEndPosition = tokenStartPosition + token.Text.Length - 1;
                        documentStartPosition = tokenEndPosition + 1;
                        ((LoopStatement)statement).EndLoopStatement = new RemoveStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { EmptyEndToken = emptyEndToken };
                        break;

                    case TokenType.EndLoop:
                        // Reached only for an end-loop tag that no foreach or while is waiting
                        // for.
                        throw new Exception("wrong endloop");

                    case TokenType.Value:
                        // Strips the value keyword and markers and unescapes "\}".
                        var valueExpression = token.Text.Substring(Token.Start.Length + Token.Value.Length, token.Text.Length - Token.Start.Length - Token.Value.Length - Token.End.Length).Replace("\\}", Token.End);
                        // expressionConverter runs now, at compile time. valueConverter is stored
                        // in the statement for later use.
                        statement = new ValueStatement(valueConverter, tokenStartPosition, tokenEndPosition, tokenIndex) { Expression = expressionConverter(valueExpression.Trim()) };
                        break;

                    case TokenType.Color:
                        // The color expression is not trimmed before conversion, unlike the if and
                        // while conditions.
                        var colorExpression = token.Text.Substring(Token.Start.Length + Token.Color.Length, token.Text.Length - Token.Start.Length - Token.Color.Length - Token.End.Length).Replace("\\}", Token.End);
                        tokenIndex++;
                        // The colored region extends until EndColor, and any tags inside it are
                        // compiled as its nested statements.
                        statement = compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new ColorStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { ColorExpression = expressionConverter(colorExpression) }, new[] { TokenType.EndColor });
                        if (tokenIndex >= tokens.Length ||
                            tokens[tokenIndex].Type != TokenType.EndColor)
                        {
                            throw new Exception("EndColor missing!");
                        }
                        token = tokens[tokenIndex];
                        tokenStartPosition = document.IndexOf(token.Text, documentStartPosition, StringComparison.Ordinal);
                        tokenEndPosition = tokenStartPosition + token.Text.Length - 1;
                        documentStartPosition = tokenEndPosition + 1;
                        ((ColorStatement)statement).EndColorStatement = new RemoveStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { EmptyEndToken = emptyEndToken };
                        break;

                    case TokenType.EndColor:
                        throw new Exception("wrong endcolor");

                    case TokenType.Background:
                        // The three background variants differ only in their keyword, the Scope
                        // they set and their end token type.
                        var backgroundExpression = token.Text.Substring(Token.Start.Length + Token.Background.Length, token.Text.Length - Token.Start.Length - Token.Background.Length - Token.End.Length).Replace("\\}", Token.End);
                        tokenIndex++;
                        // Scope Text marks the plain background form; the paragraph and table-cell
                        // forms set their own scopes below.
                        statement = compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new BackgroundStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { ColorExpression = expressionConverter(backgroundExpression), Scope = BackgroundScope.Text }, new[] { TokenType.EndBackground });
                        if (tokenIndex >= tokens.Length ||
                            tokens[tokenIndex].Type != TokenType.EndBackground)
                        {
                            throw new Exception("EndBackground missing!");
                        }
                        token = tokens[tokenIndex];
                        tokenStartPosition = document.IndexOf(token.Text, documentStartPosition, StringComparison.Ordinal);
                        tokenEndPosition = tokenStartPosition + token.Text.Length - 1;
                        documentStartPosition = tokenEndPosition + 1;
                        ((BackgroundStatement)statement).EndBackgroundStatement = new RemoveStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { EmptyEndToken = emptyEndToken };
                        break;

                    case TokenType.EndBackground:
                        throw new Exception("wrong endbackground");

                    case TokenType.BackgroundParagraph:
                        var backgroundParagraphExpression = token.Text.Substring(Token.Start.Length + Token.BackgroundParagraph.Length, token.Text.Length - Token.Start.Length - Token.BackgroundParagraph.Length - Token.End.Length).Replace("\\}", Token.End);
                        tokenIndex++;
                        // The paragraph form must be closed by its own end type; a plain
                        // endbackground inside it would instead throw "wrong endbackground".
                        statement = compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new BackgroundStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { ColorExpression = expressionConverter(backgroundParagraphExpression), Scope = BackgroundScope.Paragraph }, new[] { TokenType.EndBackgroundParagraph });
                        if (tokenIndex >= tokens.Length ||
                            tokens[tokenIndex].Type != TokenType.EndBackgroundParagraph)
                        {
                            throw new Exception("EndBackground-Paragraph missing!");
                        }
                        token = tokens[tokenIndex];
                        tokenStartPosition = document.IndexOf(token.Text, documentStartPosition, StringComparison.Ordinal);
                        tokenEndPosition = tokenStartPosition + token.Text.Length - 1;
                        documentStartPosition = tokenEndPosition + 1;
                        ((BackgroundStatement)statement).EndBackgroundStatement = new RemoveStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { EmptyEndToken = emptyEndToken };
                        break;

                    case TokenType.EndBackgroundParagraph:
                        throw new Exception("wrong endbackground-paragraph");

                    case TokenType.BackgroundTableCell:
                        var backgroundTableCellExpression = token.Text.Substring(Token.Start.Length + Token.BackgroundTableCell.Length, token.Text.Length - Token.Start.Length - Token.BackgroundTableCell.Length - Token.End.Length).Replace("\\}", Token.End);
                        tokenIndex++;
                        // The table-cell form uses the same BackgroundStatement type with Scope
                        // TableCell.
                        statement = compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new BackgroundStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { ColorExpression = expressionConverter(backgroundTableCellExpression), Scope = BackgroundScope.TableCell }, new[] { TokenType.EndBackgroundTableCell });
                        if (tokenIndex >= tokens.Length ||
                            tokens[tokenIndex].Type != TokenType.EndBackgroundTableCell)
                        {
                            throw new Exception("EndBackground-Table-Cell missing!");
                        }
                        token = tokens[tokenIndex];
                        tokenStartPosition = document.IndexOf(token.Text, documentStartPosition, StringComparison.Ordinal);
                        tokenEndPosition = tokenStartPosition + token.Text.Length - 1;
                        documentStartPosition = tokenEndPosition + 1;
                        ((BackgroundStatement)statement).EndBackgroundStatement = new RemoveStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { EmptyEndToken = emptyEndToken };
                        break;

                    case TokenType.EndBackgroundTableCell:
                        throw new Exception("wrong endbackground-table-cell");

                    case TokenType.Block:
                        tokenIndex++;
                        // A block carries no expression, only a body that ends at EndBlock.
                        statement = compileDocument(tokens, expressionConverter, valueConverter, emptyEndToken, ref tokenIndex, document, ref documentStartPosition, documentEndPosition, new BlockStatement(tokenStartPosition, tokenEndPosition, tokenIndex), new[] { TokenType.EndBlock });
                        if (tokenIndex >= tokens.Length ||
                            tokens[tokenIndex].Type != TokenType.EndBlock)
                        {
                            throw new Exception("EndBlock missing!");
                        }
                        token = tokens[tokenIndex];
                        tokenStartPosition = document.IndexOf(token.Text, documentStartPosition, StringComparison.Ordinal);
                        tokenEndPosition = tokenStartPosition + token.Text.Length - 1;
                        documentStartPosition = tokenEndPosition + 1;
                        ((BlockStatement)statement).EndBlockStatement = new RemoveStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { EmptyEndToken = emptyEndToken };
                        break;

                    case TokenType.EndBlock:
                        throw new Exception("wrong endblock");

                    case TokenType.Remove:
                        // A standalone remove tag has no body and becomes a leaf statement at its
                        // own position.
                        statement = new RemoveStatement(tokenStartPosition, tokenEndPosition, tokenIndex) { EmptyEndToken = emptyEndToken };
                        break;

                    case TokenType.Unknown:
                        // An unrecognized tag ends compilation; Compile then logs the token text
                        // and returns null.
                        throw new NotSupportedException("Token not recognized: " + token.Text);

                    default:
                        // Any other TokenType value ends compilation with
                        // ArgumentOutOfRangeException.
                        throw new ArgumentOutOfRangeException();
                }

                // The null check skips elif and else, whose content was already attached to the
                // IfStatement.
                if (statement != null)
                {
                    parentStatement.NestedStatements.Add(statement);
                }

                // For block tags, the nested call left tokenIndex on the end tag, so this
                // increment steps past it. For elif and else it undoes their decrement.
                tokenIndex++;
            }

            // The same instance that was passed in is returned, so each caller can cast it back to
            // the type it created.
            return parentStatement;
        }



        /// <summary>
        /// Parses "[result =] name(expr, ...)" starting at position. Result vars are detected only
        /// when "=" comes before the first "(", so "f(a=b)" is read as a plain call.
        /// </summary>
        private void getCallProcedureData(string document, int position, Func<string, string> expressionConverter, out string resultVariableName, out string name, out string[] expressions)
        {
            // A plain call leaves resultVariableName null; the other two outputs are always set
            // before a normal return.
            resultVariableName = null;
            name = null;
            expressions = null;

            var expressionsList = new List<string>();
            // Leading whitespace in the call body is ignored.
            position = skipWhiteSpaces(document, position);
            if (position >= document.Length ||
                (!char.IsLetter(document[position]) && document[position] != '_'))
            {
                // SyntaxErrorException comes from System.Data; Compile catches it like any other
                // exception.
                throw new SyntaxErrorException($"ScriptProcedure-identifier or result variable name expected at position {position}.");
            }
            // For "r = f(a)", "=" is at 2 and "(" at 3, so r becomes the result variable. If there
            // is no "(", IndexOf returns -1 and no result variable is taken.
            var equalsIndex = document.IndexOf("=", position, StringComparison.Ordinal);
            if (equalsIndex > 0 &&
                document.IndexOf("(", position, StringComparison.Ordinal) > equalsIndex)
            {
                // Trim removes the spaces between the variable name and "=".
                resultVariableName = document.Substring(position, equalsIndex - position).Trim();
                // Parsing continues right after "=", and the same identifier check as above
                // applies to the procedure name.
                position = equalsIndex + 1;
                position = skipWhiteSpaces(document, position);
                if (position >= document.Length ||
                    (!char.IsLetter(document[position]) && document[position] != '_'))
                {
                    throw new SyntaxErrorException($"ScriptProcedure-identifier or result variable name expected at position {position}.");
                }
            }

            // The first character was already checked to be a letter or '_'. Later characters may
            // also be digits.
            name = string.Empty + document[position++];
            // The name stops at the first character that is neither a letter, a digit nor '_'.
            while (position < document.Length && (char.IsLetterOrDigit(document[position]) || document[position] == '_'))
            {
                name += document[position];
                position++;
            }

            // Whitespace between the name and "(" is allowed.
            position = skipWhiteSpaces(document, position);
            if (position >= document.Length ||
                document[position] != '(')
            {
                throw new SyntaxErrorException($"'(' expected at position {position}.");
            }

            // This skips past "(" and any spaces, so "f( )" yields an empty argument array.
            position = skipWhiteSpaces(document, position + 1);
            while (position < document.Length && document[position] != ')')
            {
                // getExpression leaves position on the ')' or ',' that ended the argument.
                expressionsList.Add(getExpression(document, expressionConverter, ref position));

                position = skipWhiteSpaces(document, position);
                // A comma followed by nothing more is not consumed, so it falls through to the
                // error branch below.
                if (position + 1 < document.Length &&
                    document[position] == ',')
                {
                    // This consumes the comma so the next argument starts after it.
                    position++;
                }
                else if (position >= document.Length ||
                         document[position] != ')')
                {
                    throw new SyntaxErrorException($"')' or ',' expected at position {position}.");
                }
            }
            // The loop also stops when the text runs out, so this check reports a missing ')'.
            // Nothing after the closing ')' is examined.
            if (position >= document.Length ||
                document[position] != ')')
            {
                throw new SyntaxErrorException($"')' expected at position {position}.");
            }

            // The arguments keep their order from the call text.
            expressions = expressionsList.ToArray();
        }

        /// <summary>
        /// Reads one argument up to a top-level ',' or ')'. Brackets and text inside quotes do not
        /// end it, and a backslash inside quotes keeps the next character, so \" does not close the
        /// string.
        /// </summary>
        private string getExpression(string document, Func<string, string> expressionConverter, ref int position)
        {
            // Collects the raw argument text; top-level terminators are not appended.
            var expression = new StringBuilder();
            // Counts unmatched '(' so that commas and ')' inside nested calls do not end the
            // argument.
            var bracketLevel = 0;
            var quotationMarkOpened = false;
            // This only matters once a quote opens; it then records which quote character will
            // close the string.
            var quotationMarkType = '"';
            var expressionEndReached = false;
            while (!expressionEndReached && position < document.Length)
            {
                // Inside a string, every character except the matching closing quote is copied as
                // is.
                if (quotationMarkOpened &&
                    document[position] != quotationMarkType)
                {
                    expression.Append(document[position]);
                    // A backslash also copies the following character, so an escaped quote cannot
                    // close the string.
                    if (document[position] == '\\' && position + 1 < document.Length)
                    {
                        position++;
                        expression.Append(document[position]);
                    }
                }
                else
                {
                    switch (document[position])
                    {
                        case ')':
                            // At level 0 a ')' ends the argument without being appended; deeper
                            // ones are copied and close one level.
                            if (bracketLevel > 0)
                            {
                                expression.Append(document[position]);
                                bracketLevel--;
                            }
                            else
                            {
                                expressionEndReached = true;
                            }
                            break;

                        case '(':
                            expression.Append(document[position]);
                            bracketLevel++;
                            break;

                        case '"':
                        // A quote of the other kind inside an open string never reaches here; the
                        // first branch takes it as plain text.
                        case '\'':
                            expression.Append(document[position]);
                            // The same character both opens and closes a string, and
                            // quotationMarkType records which one opened it.
                            if (quotationMarkOpened)
                            {
                                quotationMarkOpened = false;
                            }
                            else
                            {
                                quotationMarkOpened = true;
                                quotationMarkType = document[position];
                            }
                            break;

                        case ',':
                            // Only a comma outside any brackets separates arguments.
                            if (bracketLevel > 0)
                            {
                                expression.Append(document[position]);
                            }
                            else
                            {
                                expressionEndReached = true;
                            }
                            break;

                        default:
                            expression.Append(document[position]);
                            break;
                    }
                }

                // This also runs after the terminator, which is why position is adjusted below.
                position++;
            }

            // position is one past the terminator here. It is stepped back onto a ')' so the
            // caller can see the end of the list; after a ',' it stays past the comma.
            if (expressionEndReached)
            {
                // For "f(a, b)", the comma at 3 ends "a" and position becomes 4. Index 4 is a
                // space, so position steps back to 3 and the caller consumes the comma. The second
                // argument is " b", with its leading space.
                if (document.Length == position || document[position] != ',')
                {
                    position--;
                }
            }
            else
            {
                // Reached when the text ends before a closing ')' or ','.
                throw new SyntaxErrorException("Expression is incomplete");
            }

            // Each argument is converted separately, including any surrounding whitespace.
            return expressionConverter(expression.ToString());
        }

        /// <summary>
        /// Returns document.Length when only whitespace remains, and callers test for that before
        /// indexing.
        /// </summary>
        private int skipWhiteSpaces(string document, int position)
        {
            while (position < document.Length && char.IsWhiteSpace(document[position]))
            {
                position++;
            }
            return position;
        }

        #endregion

        #region Private members

        /// <summary>
        /// Forwarded to each CallScriptProcedureStatement; this class never calls it itself.
        /// </summary>
        private readonly Func<object, object> clone;
        /// <summary>
        /// May be null, since every use goes through the null-conditional operator.
        /// </summary>
        private readonly ILogger logger;

        #endregion

        #region Tokens

        /// <summary>
        /// Order matters: prefix matching takes the first key that matches, so the longer
        /// background keys must stay before "background ".
        /// </summary>
        private static readonly Dictionary<string, TokenType> TokenTypes = new Dictionary<string, TokenType> { { Token.If, TokenType.If }, { Token.ElseIf, TokenType.ElseIf }, { Token.Else, TokenType.Else }, { Token.EndIf, TokenType.EndIf }, { Token.Call, TokenType.Call }, { Token.Result, TokenType.Result }, { Token.Set, TokenType.Set }, { Token.ForEach, TokenType.ForEach }, { Token.EndForEach, TokenType.EndLoop }, { Token.While, TokenType.While }, { Token.EndWhile, TokenType.EndLoop }, { Token.Color, TokenType.Color }, { Token.EndColor, TokenType.EndColor }, { Token.BackgroundTableCell, TokenType.BackgroundTableCell }, { Token.EndBackgroundTableCell, TokenType.EndBackgroundTableCell }, { Token.BackgroundParagraph, TokenType.BackgroundParagraph }, { Token.EndBackgroundParagraph, TokenType.EndBackgroundParagraph }, { Token.Background, TokenType.Background }, { Token.EndBackground, TokenType.EndBackground }, { Token.Block, TokenType.Block }, { Token.EndBlock, TokenType.EndBlock }, { Token.Remove, TokenType.Remove }, { Token.Value, TokenType.Value }, { Token.Logging, TokenType.Logging }, { Token.Status, TokenType.Status } };

        #endregion
    }
}
