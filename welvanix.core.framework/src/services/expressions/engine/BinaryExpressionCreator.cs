/*
 * Declares a delegate building an Expression from two operand expressions and a span of the
 * expression text.
 */
namespace welvanix.core.framework.services.expressions.engine
{
   internal delegate Expression BinaryExpressionCreator(string expressionText, int startPosition, int endPosition, Expression firstOperandExpression, Expression secondOperandExpression);
}
