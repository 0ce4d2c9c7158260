/*
 * The less-or-equal comparison: the inherited compare result is turned into a bool by its sign.
 */
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class LessEqualOperatorExpression : CompareOperatorExpression
    {
        public LessEqualOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        /// <summary>
        /// Zero (equal operands) and negative results give true: 0 → true, 1 → false.
        /// </summary>
        protected override bool ConvertCompareResult(int compareResult)
        {
            return compareResult <= 0;
        }
    }
}
