/*
 * The strict less-than comparison: the inherited compare result is turned into a bool by its sign.
 */
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class LessOperatorExpression : CompareOperatorExpression
    {
        public LessOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        /// <summary>
        /// Only a negative result gives true, so equal operands (0) give false.
        /// </summary>
        protected override bool ConvertCompareResult(int compareResult)
        {
            return compareResult < 0;
        }
    }
}
