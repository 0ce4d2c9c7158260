/*
 * Abstract base for the bitwise operators on long values; it adds nothing to
 * BinaryOperatorExpression.
 */
namespace welvanix.core.framework.services.expressions.engine
{
    internal abstract class LongBinaryOperatorExpression : BinaryOperatorExpression
    {
        protected LongBinaryOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }
    }
}
