/*
 * Abstract subtype of BinaryOperatorExpression that passes positions and operands to the base
 * constructor and adds no members of its own.
 */
namespace welvanix.core.framework.services.expressions.engine
{
    internal abstract class BoolBinaryOperatorExpression : BinaryOperatorExpression
    {
        protected BoolBinaryOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }
    }
}
