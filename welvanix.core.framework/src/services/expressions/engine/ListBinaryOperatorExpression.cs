/*
 * Abstract base that groups the list operators; it adds nothing to BinaryOperatorExpression.
 */
namespace welvanix.core.framework.services.expressions.engine
{
    internal abstract class ListBinaryOperatorExpression : BinaryOperatorExpression
    {
        protected ListBinaryOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }
    }
}
