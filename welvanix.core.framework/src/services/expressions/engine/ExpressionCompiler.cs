/*
 * Turns expression text into a tree of Expression nodes using recursive descent combined with
 * operator-precedence stacks. CompileExpression normalises whitespace, tokenises with
 * ExpressionParser into a linked list that is consumed from the front, resets the stacks and wraps
 * the result in a FrameExpression. compileExpression reads one operand through
 * compileSingleExpression, then loops over index brackets, binary operators and the condition
 * operator until a termination token is next, leaving that token for its caller to consume.
 * Pending binary operators live on the top pair of operand/operator stacks. Brackets, lists,
 * function calls and nested expression blocks push a fresh pair, so precedence never reduces
 * across their boundaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    public sealed class ExpressionCompiler : ExpressionCharSets
    {
        /// <summary>
        /// Normalised source text; it is passed into error messages, FrameExpression and the
        /// member-access node factory.
        /// </summary>
        private string expressionText;
        /// <summary>
        /// One inner stack per bracket-like context, holding left operands that still wait for
        /// their pending operator; it is always pushed and popped together with operators.
        /// </summary>
        private Stack<Stack<Expression>> operands;
        /// <summary>
        /// Pending binary operators of each context, parallel to operands: each push of an operator
        /// is paired with a push of its left operand.
        /// </summary>
        private Stack<Stack<BinaryOperatorConfiguration>> operators;
        /// <summary>
        /// Remaining tokens, with the next one first; pushNextToken puts a token back, which is how
        /// the compiler looks ahead and hands terminators to callers.
        /// </summary>
        private LinkedList<ExpressionToken> tokens;
        // @formatter:off
        private readonly Dictionary<string, BinaryOperatorConfiguration> binaryOperationFactory = new Dictionary<string, BinaryOperatorConfiguration>
        {
            { ":=",    new BinaryOperatorConfiguration(".",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new VariableAssignmentExpression        (startPosition, endPosition, ((VariableExpression)firstOperand).VariableName, secondOperand), 0) }, // variable assignment

            { "??",    new BinaryOperatorConfiguration("??", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new CoalesceOperatorExpression        (startPosition, endPosition, firstOperand,   secondOperand), 1) }, // value coalesce
            { "||",    new BinaryOperatorConfiguration("||", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new BoolOrOperatorExpression          (startPosition, endPosition, firstOperand,   secondOperand), 1) }, // logical bool or
            { "&&",    new BinaryOperatorConfiguration("&&", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new BoolAndOperatorExpression         (startPosition, endPosition, firstOperand,   secondOperand), 2) }, // logical bool and
            { "|",     new BinaryOperatorConfiguration("|",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new LongBitOrOperatorExpression      (startPosition, endPosition, firstOperand,   secondOperand), 3) }, // binary bitwise or
            { "^",     new BinaryOperatorConfiguration("^",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new LongBitXorOperatorExpression     (startPosition, endPosition, firstOperand,   secondOperand), 4) }, // binary bitwise xor
            { "&",     new BinaryOperatorConfiguration("&",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new LongBitAndOperatorExpression     (startPosition, endPosition, firstOperand,   secondOperand), 5) }, // binary bitwise and
            { "=",     new BinaryOperatorConfiguration("=",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new EqualsOperatorExpression         (startPosition, endPosition, firstOperand,   secondOperand), 6) }, // compare equal
            { "!=",    new BinaryOperatorConfiguration("!=", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new NotEqualsOperatorExpression      (startPosition, endPosition, firstOperand,   secondOperand), 6) }, // compare not equal
            { "<=",    new BinaryOperatorConfiguration("<=", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new LessEqualOperatorExpression      (startPosition, endPosition, firstOperand,   secondOperand), 7) }, // compare less equal
            { ">=",    new BinaryOperatorConfiguration(">=", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new GreaterEqualOperatorExpression   (startPosition, endPosition, firstOperand,   secondOperand), 7) }, // compare greater equal
            { "<",     new BinaryOperatorConfiguration("<",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new LessOperatorExpression          (startPosition, endPosition, firstOperand,   secondOperand), 7) }, // compare less
            { ">",     new BinaryOperatorConfiguration(">",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new GreaterOperatorExpression       (startPosition, endPosition, firstOperand,   secondOperand), 7) }, // compare greater
            { "<<",    new BinaryOperatorConfiguration("<<", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new LongBitShiftLeftOperatorExpression (startPosition, endPosition, firstOperand,   secondOperand), 8) }, // shift left
            { ">>",    new BinaryOperatorConfiguration(">>", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new LongBitShiftRightOperatorExpression(startPosition, endPosition, firstOperand,   secondOperand), 8) }, // shift right
            { "^?",    new BinaryOperatorConfiguration("^?", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new ListContainsOperatorExpression      (startPosition, endPosition, secondOperand,  firstOperand),  9) }, // list contains
            { "?^",    new BinaryOperatorConfiguration("?^", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new ListContainsOperatorExpression      (startPosition, endPosition, firstOperand,   secondOperand), 9) }, // list contains
            { "++",    new BinaryOperatorConfiguration("++", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new ListAdditionOperatorExpression       (startPosition, endPosition, firstOperand,   secondOperand), 10) }, // list from both
            { "--",    new BinaryOperatorConfiguration("--", (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new ListSubtractionOperatorExpression    (startPosition, endPosition, firstOperand,   secondOperand), 10) }, // items of first list that are not in second list
            { "+",     new BinaryOperatorConfiguration("+",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new AdditionOperatorExpression         (startPosition, endPosition, firstOperand,   secondOperand), 11) }, // addition or list concatenation
            { "-",     new BinaryOperatorConfiguration("-",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new SubtractionOperatorExpression      (startPosition, endPosition, firstOperand,   secondOperand), 11) }, // subtraction
            { "*",     new BinaryOperatorConfiguration("*",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new MultiplicationOperatorExpression   (startPosition, endPosition, firstOperand,   secondOperand), 12) }, // multiplication
            { "/",     new BinaryOperatorConfiguration("/",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new DivisionOperatorExpression         (startPosition, endPosition, firstOperand,   secondOperand), 12) }, // division
            { "%",     new BinaryOperatorConfiguration("%",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new ModuloOperatorExpression           (startPosition, endPosition, firstOperand,   secondOperand), 12) }, // modulo
            { ".",     new BinaryOperatorConfiguration(".",  (expressionText, startPosition, endPosition, firstOperand, secondOperand) => new ReferenceOperatorExpression       (expressionText, startPosition, endPosition, firstOperand, secondOperand), 13) }, // member access
        };
        /// <summary>
        /// Tokeniser whose output is copied into tokens on each CompileExpression call.
        /// </summary>
        private readonly ExpressionParser expressionParser = new ExpressionParser();
        /// <summary>
        /// Prefix operators, keyed by token text and used only where an operand is expected.
        /// Because their operand is a single expression, they bind tighter than every binary
        /// operator: -2*3 compiles as (-2)*3.
        /// </summary>
        private readonly Dictionary<string, Func<int, int, Expression, Expression>> unaryOperationFactory = new Dictionary<string, Func<int, int, Expression, Expression>>
        {
            { "!", (startPosition, endPosition, operand) =>  new BoolNotOperatorExpression       (startPosition, endPosition, operand) },
            { "~", (startPosition, endPosition, operand) =>  new LongBitInvertOperatorExpression(startPosition, endPosition, operand) },
            { "-", (startPosition, endPosition, operand) =>  new NumberMinusOperatorExpression  (startPosition, endPosition, operand) },
            { "+", (startPosition, endPosition, operand) =>  new NumberPlusOperatorExpression   (startPosition, endPosition, operand) },
        };
        // @formatter:on

        private BinaryOperatorConfiguration CurrentBinaryOperatorConfiguration => operators.Peek().Count > 0 ? operators.Peek().Peek() : null;

        /// <summary>
        /// Entry point; all parsing state is reset here, so each call starts from empty stacks.
        /// </summary>
        public Expression CompileExpression(string expression)
        {
            // Carriage returns are dropped and newlines and tabs become spaces, so the tokens'
            // positions index into one single-line text, the same text the exception message
            // prints above its caret line.
            expression = expression.Replace("\r", string.Empty).Replace("\n", " ").Replace("\t", " ");
            // The loop needs an EndOfInput token at the end of the stream to stop; if the list ran
            // empty, First() would throw InvalidOperationException.
            tokens = new LinkedList<ExpressionToken>(expressionParser.ParseExpression(expression));
            expressionText = expression;

            // The root context pushed here is never popped by the compiler.
            operators = new Stack<Stack<BinaryOperatorConfiguration>>();
            operands = new Stack<Stack<Expression>>();
            operators.Push(new Stack<BinaryOperatorConfiguration>());
            operands.Push(new Stack<Expression>());

            // Top level stops in front of EndOfInput, which stays in tokens unconsumed.
            return new FrameExpression(expressionText, compileExpression(new[] { TokenType.EndOfInput }));
        }

        /// <summary>
        /// Lookahead only; the token stays at the front of the list.
        /// </summary>
        private ExpressionToken peekNextToken() => tokens.First();

        private ExpressionToken popNextToken()
        {
            var nextToken = tokens.First();
            tokens.RemoveFirst();
            return nextToken;
        }

        private void pushNextToken(ExpressionToken expressionToken) => tokens.AddFirst(expressionToken);

        /// <summary>
        /// Parses one operand followed by any chain of index, binary and condition operations, and
        /// returns when a token of terminationTokenTypes is next. That terminator is put back so
        /// the caller can check and consume it.
        /// </summary>
        private Expression compileExpression(TokenType[] terminationTokenTypes)
        {
            // Pop and push back only to remember the first token for the error message below.
            var token = popNextToken();
            pushNextToken(token);

            var expression = compileSingleExpression();
            // Null means the first token cannot start an operand, for example a separator or
            // closing bracket, because compileSingleExpression has no default case.
            if (expression == null)
            {
                throw new ExpressionCompilerException("expression expected at " + token, expressionText, token.TokenPosition);
            }

            var finished = false;
            do
            {
                token = popNextToken();
                // Terminators are checked before the switch, so a Separator inside an argument
                // list ends the argument instead of being a syntax error.
                if (terminationTokenTypes.Contains(token.TokenType))
                {
                    pushNextToken(token);
                    finished = true;
                    continue;
                }
                switch (token.TokenType)
                {
                    // A list bracket after an operand is indexing, applied to the operand just
                    // read: in a+b[0], the index applies to b, because b is parsed in the
                    // recursive call started by +.
                    case TokenType.ListBegin:
                        expression = compileIndexOperationExpression(token, expression);
                        break;

                    case TokenType.Operator:
                        expression = compileBinaryOperationExpression(terminationTokenTypes, token, expression);
                        break;

                    case TokenType.ConditionOperator:
                        // With no pending operator in this context, the whole expression so far
                        // becomes the condition. Otherwise the token is put back and this level
                        // ends. For a < b followed by the condition operator, the call parsing b
                        // returns, compileBinaryOperationExpression reduces a < b, and the outer
                        // loop then reads the condition operator again with an empty stack.
                        if (operators.Peek().Count == 0)
                        {
                            // condition operator on start level... treat as normal
                            expression = compileConditionExpression(terminationTokenTypes, expression);
                        }
                        else
                        {
                            // condition operator in sub level... return to upper level at unlimited level
                            pushNextToken(token);
                            finished = true;
                        }

                        break;

                    default:
                        // Any other token directly after an operand is reported together with the
                        // terminators that would have been accepted.
                        throw new ExpressionCompilerException(string.Format("Syntax error! One of the following token expected: {0}, found: {1}",
                                                                            string.Join(", ", terminationTokenTypes.Select(tokenType => tokenType.ToString()).ToArray()),
                                                                            token),
                                                              expressionText,
                                                              token.TokenPosition);
                }
            } while (!finished);

            return expression;
        }

        private Expression compileConditionExpression(TokenType[] terminationTokenTypes, Expression conditionExpression)
        {
            var truePartExpression = compileExpression(new[] { TokenType.ConditionSeparator });
            popNextToken();
            var falsePartExpression = compileExpression(terminationTokenTypes);
            return new ConditionOperatorExpression(conditionExpression.StartPosition, falsePartExpression.EndPosition, conditionExpression, truePartExpression, falsePartExpression);
        }

        /// <summary>
        /// The index is compiled in its own context, so operators pending outside the brackets are
        /// not reduced by operators inside them. The node's end is one past the closing bracket.
        /// </summary>
        private Expression compileIndexOperationExpression(ExpressionToken listBeginToken, Expression firstOperand)
        {
            beginExpressionContext();
            var indexExpression = compileExpression(new[] { TokenType.ListEnd });
            endExpressionContext();
            var closingToken = popNextToken();
            if (closingToken.TokenType != TokenType.ListEnd)
            {
                throw new ExpressionCompilerException("close bracket ] expected: " + closingToken, expressionText, closingToken.TokenPosition);
            }

            return new IndexOperatorExpression(listBeginToken.TokenPosition, closingToken.TokenPosition + 1, firstOperand, indexExpression);
        }

        /// <summary>
        /// Operator-precedence step. Before pushing the new operator, pending operators of priority
        /// greater than or equal to it are reduced, which makes equal priorities left-associative.
        /// For 1-2-3: 1 and the first - are pushed, and the recursion parses 2. It then meets the
        /// second -, whose priority 11 is equal, so it builds 1-2 and pushes that with the second
        /// -. It parses 3, and on return builds (1-2)-3. For 1+2*3, * (12) does not reduce + (11),
        /// so 2*3 is built first and then 1+(2*3).
        /// </summary>
        private Expression compileBinaryOperationExpression(TokenType[] terminationTokenTypes, ExpressionToken operationToken, Expression firstOperandExpression)
        {
            if (!binaryOperationFactory.TryGetValue(operationToken.TokenText, out var currentBinaryOperatorConfiguration))
            {
                // Operator tokens missing from the binary table raise NotSupportedException, which
                // carries no text position.
                throw new NotSupportedException("The binary operator '" + operationToken.TokenText + " is not supported.");
            }

            while (CurrentBinaryOperatorConfiguration != null && CurrentBinaryOperatorConfiguration.Priority >= currentBinaryOperatorConfiguration.Priority)
            {
                // The operand read most recently becomes the right side; its saved left neighbour
                // is popped and combined with it.
                var secondOperandExpression = firstOperandExpression;
                firstOperandExpression = operands.Peek().Pop();
                firstOperandExpression = CurrentBinaryOperatorConfiguration.Create(expressionText, firstOperandExpression.StartPosition, secondOperandExpression.EndPosition, firstOperandExpression, secondOperandExpression);
                operators.Peek().Pop();
            }

            // Operand and operator go onto the current context together, keeping both stacks at
            // equal depth.
            operands.Peek().Push(firstOperandExpression);
            operators.Peek().Push(currentBinaryOperatorConfiguration);

            // The right side uses the same terminators. It returns when a terminator is next, or
            // when a condition operator appears while operators are still pending.
            var expression = compileExpression(terminationTokenTypes);
            // On the way out, at most one pending operator is applied, combining its saved left
            // operand with the right side just returned.
            if (CurrentBinaryOperatorConfiguration != null)
            {
                var secondOperandExpression = expression;
                firstOperandExpression = operands.Peek().Pop();
                expression = CurrentBinaryOperatorConfiguration.Create(expressionText, firstOperandExpression.StartPosition, secondOperandExpression.EndPosition, firstOperandExpression, secondOperandExpression);
                operators.Peek().Pop();
            }

            return expression;
        }

        /// <summary>
        /// Reads exactly one operand: a bracketed group, list literal, expression block, literal,
        /// identifier or prefix operator. Any other token type yields null, and the caller turns
        /// that into an error.
        /// </summary>
        private Expression compileSingleExpression()
        {
            Expression expression = null;

            var token = popNextToken();
            var openingToken = token;

            switch (token.TokenType)
            {
                case TokenType.BracketOpen:
                    // Contents of round brackets get their own context, so a+(b*c) keeps the +
                    // pending outside while b*c is built.
                    beginExpressionContext();
                    expression = compileExpression(new[] { TokenType.BracketClose });
                    var closingBracketToken = popNextToken();
                    if (closingBracketToken.TokenType != TokenType.BracketClose)
                    {
                        throw new ExpressionCompilerException("closing bracket expected: " + token, expressionText, token.TokenPosition);
                    }

                    expression = new BracketExpression(openingToken.TokenPosition, closingBracketToken.TokenPosition, expression);
                    endExpressionContext();
                    break;

                // List literal. An immediately closing bracket gives an empty list; otherwise
                // items are compiled until ListEnd or Separator, one after another, while
                // separators follow. The node ends one past the closing bracket.
                case TokenType.ListBegin:
                    beginExpressionContext();
                    var items = new List<Expression>();
                    token = popNextToken();
                    if (token.TokenType != TokenType.ListEnd)
                    {
                        pushNextToken(token);
                        do
                        {
                            items.Add(compileExpression(new[] { TokenType.ListEnd, TokenType.Separator }));
                            token = popNextToken();
                        } while (token.TokenType == TokenType.Separator);
                    }

                    if (token.TokenType != TokenType.ListEnd)
                    {
                        throw new ExpressionCompilerException("closing list expected: " + token, expressionText, token.TokenPosition);
                    }

                    expression = new ValueListExpression(openingToken.TokenPosition, token.TokenPosition + 1, items.ToArray());
                    endExpressionContext();
                    break;

                // Expression block between ExpressionBegin and ExpressionEnd, compiled in its own
                // context and wrapped in an ExpressionExpression.
                case TokenType.ExpressionBegin:
                    beginExpressionContext();
                    var innerExpression = compileExpression(new[] { TokenType.ExpressionEnd });
                    token = popNextToken();
                    if (token.TokenType != TokenType.ExpressionEnd)
                    {
                        throw new ExpressionCompilerException("closing expression expected: " + token, expressionText, token.TokenPosition);
                    }

                    expression = new ExpressionExpression(openingToken.TokenPosition, token.TokenPosition, innerExpression);
                    endExpressionContext();
                    break;

                case TokenType.Value:
                    expression = compileValueExpression(token);
                    break;

                case TokenType.Identifier:
                    // An identifier directly followed by an opening round bracket is a function
                    // call; compileFunctionExpression consumes that bracket itself.
                    if (peekNextToken().TokenType == TokenType.BracketOpen)
                    {
                        beginExpressionContext();
                        expression = compileFunctionExpression(token);
                        endExpressionContext();
                    }
                    else if (ExpressionCharSets.IdentifierCharacterSet.Contains(char.ToLower(token.TokenText[0])))
                    {
                        expression = compileVariableExpression(token);
                    }
                    else
                    {
                        // was probably meant as string but written without qoutes
                        expression = compileValueExpression(token);
                    }

                    break;

                // An operator where an operand is expected is treated as a prefix operator.
                case TokenType.Operator:
                    expression = compileUnaryOperationExpression(token);
                    break;
            }

            return expression;
        }

        /// <summary>
        /// Must be paired with endExpressionContext by the construct that calls it; both stacks are
        /// pushed and popped together.
        /// </summary>
        private void beginExpressionContext()
        {
            operators.Push(new Stack<BinaryOperatorConfiguration>());
            operands.Push(new Stack<Expression>());
        }

        private void endExpressionContext()
        {
            operators.Pop();
            operands.Pop();
        }

        /// <summary>
        /// Tries, in order: quoted string, boolean, radix prefix, big integer, int, long and
        /// double, and raises an error if none fits. The end position always uses the original
        /// token length, even after a radix conversion has rewritten the text.
        /// </summary>
        private Expression compileValueExpression(ExpressionToken nextExpressionToken)
        {
            var stringRepresentation = nextExpressionToken.TokenText;

            // check for string
            if (stringRepresentation.Length > 1 && stringRepresentation.StartsWith("\"", StringComparison.Ordinal) && stringRepresentation.EndsWith("\"", StringComparison.Ordinal))
            {
                // The quotes are stripped; a token that is a single quote character has length 1
                // and is not taken as a string.
                return new ValueExpression(nextExpressionToken.TokenPosition, nextExpressionToken.TokenPosition + nextExpressionToken.TokenText.Length, stringRepresentation.Substring(1, stringRepresentation.Length - 2));
            }

            // check for boolean
            if (bool.TryParse(stringRepresentation, out var boolValue))
            {
                return new ValueExpression(nextExpressionToken.TokenPosition, nextExpressionToken.TokenPosition + nextExpressionToken.TokenText.Length, boolValue);
            }

            // Check whether the string representation is of a non decimal base as defined by: https://en.wikipedia.org/wiki/Numeral_system#Positional_systems_in_detail
            if (stringRepresentation.Length > 2 && stringRepresentation[0] == '0' && ExpressionCharSets.NumberFormatCharacterSet.Contains(stringRepresentation[1]))
            {
                switch (stringRepresentation[1])
                {
                    case 'x':
                        stringRepresentation = Convert.ToInt64(stringRepresentation.Substring(2), 16).ToString("0");
                        break;

                    case 'b':
                        stringRepresentation = Convert.ToInt64(stringRepresentation.Substring(2), 2).ToString("0");
                        break;

                    case 'o':
                        stringRepresentation = Convert.ToInt64(stringRepresentation.Substring(2), 8).ToString("0");
                        break;

                    case 'd':
                        stringRepresentation = Convert.ToInt64(stringRepresentation.Substring(2), 10).ToString("0");
                        break;
                }
            }

            // Text of 18 or more digits, with no sign, becomes a BigInteger even when it fits in a
            // long: 123456789012345678 is one example.
            if (stringRepresentation.Length >= 18 && stringRepresentation.All(char.IsDigit))
            {
                if (BigInteger.TryParse(stringRepresentation, out var bigIntegerValue))
                {
                    return new ValueExpression(nextExpressionToken.TokenPosition, nextExpressionToken.TokenPosition + nextExpressionToken.TokenText.Length, bigIntegerValue);
                }
            }

            // check for integer
            if (int.TryParse(stringRepresentation, out var intValue))
            {
                // The mask requires the upper 32 bits to be zero, so only values from 0 to
                // 2147483647 become int. A negative value, such as one produced by a radix
                // conversion, falls through to long.
                if (long.TryParse(stringRepresentation, out var widenedValue) && (widenedValue & unchecked((long)0xffffffff00000000L)) == 0)
                {
                    return new ValueExpression(nextExpressionToken.TokenPosition, nextExpressionToken.TokenPosition + nextExpressionToken.TokenText.Length, intValue);
                }
            }

            // check for long
            if (long.TryParse(stringRepresentation, out var longValue))
            {
                return new ValueExpression(nextExpressionToken.TokenPosition, nextExpressionToken.TokenPosition + nextExpressionToken.TokenText.Length, longValue);
            }

            // check for double 
            if (double.TryParse(stringRepresentation, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var doubleValue))
            {
                return new ValueExpression(nextExpressionToken.TokenPosition, nextExpressionToken.TokenPosition + nextExpressionToken.TokenText.Length, doubleValue);
            }

            throw new ExpressionCompilerException("illegale value: " + nextExpressionToken, expressionText, nextExpressionToken.TokenPosition);
        }

        /// <summary>
        /// bool.TryParse ignores case, so True or FALSE become boolean literals instead of
        /// variables.
        /// </summary>
        private Expression compileVariableExpression(ExpressionToken nextExpressionToken)
        {
            // check for boolean
            if (bool.TryParse(nextExpressionToken.TokenText, out var boolValue))
            {
                return new ValueExpression(nextExpressionToken.TokenPosition, nextExpressionToken.TokenPosition + nextExpressionToken.TokenText.Length, boolValue);
            }
            
            return new VariableExpression(nextExpressionToken.TokenPosition, nextExpressionToken.TokenPosition + nextExpressionToken.TokenText.Length, nextExpressionToken.TokenText);            
        }

        /// <summary>
        /// The caller has only peeked the opening bracket; it is consumed here. Arguments are
        /// compiled until BracketClose or Separator, so f() has no arguments and max(a, b) has two.
        /// The node ends one past the closing bracket.
        /// </summary>
        private Expression compileFunctionExpression(ExpressionToken functionToken)
        {
            ExpressionToken nextExpressionToken;
            if ((nextExpressionToken = popNextToken()).TokenType == TokenType.BracketOpen)
            {
                var argumentExpressions = new List<Expression>();
                nextExpressionToken = popNextToken();
                if (nextExpressionToken.TokenType != TokenType.BracketClose)
                {
                    pushNextToken(nextExpressionToken);
                    argumentExpressions.Add(compileExpression(new[] { TokenType.BracketClose, TokenType.Separator }));

                    while ((nextExpressionToken = popNextToken()).TokenType == TokenType.Separator)
                    {
                        argumentExpressions.Add(compileExpression(new[] { TokenType.BracketClose, TokenType.Separator }));
                    }

                    if (nextExpressionToken.TokenType != TokenType.BracketClose)
                    {
                        throw new ExpressionCompilerException("close bracket expected: " + nextExpressionToken, expressionText, nextExpressionToken.TokenPosition);
                    }
                }

                return new FunctionExpression(functionToken.TokenPosition, nextExpressionToken.TokenPosition + 1, functionToken.TokenText, argumentExpressions.ToArray());
            }

            // Reached only when the token after the name is not an opening round bracket.
            throw new ExpressionCompilerException("open bracket expected: " + nextExpressionToken, expressionText, nextExpressionToken.TokenPosition);
        }

        /// <summary>
        /// The operand is a single expression, never a binary chain, so -a.b compiles as (-a).b.
        /// Operator text missing from the unary table, for example * at the start of an operand, is
        /// reported as unsupported.
        /// </summary>
        private Expression compileUnaryOperationExpression(ExpressionToken operatorExpressionToken)
        {
            if (unaryOperationFactory.TryGetValue(operatorExpressionToken.TokenText, out var current))
            {
                var operandToken = peekNextToken();
                var operandExpression = compileSingleExpression();
                if (operandExpression == null)
                {
                    throw new ExpressionCompilerException("expression expected at " + operandToken, expressionText, operandToken.TokenPosition);
                }
                return current(operatorExpressionToken.TokenPosition, operandExpression.EndPosition, operandExpression);
            }

            throw new ExpressionCompilerException("unsupported unary operator: " + operatorExpressionToken, expressionText, operatorExpressionToken.TokenPosition);
        }
    }
}
