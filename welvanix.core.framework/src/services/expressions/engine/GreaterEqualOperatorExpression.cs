/*
 * The greater-or-equal comparison: the inherited compare result is turned into a bool by its sign.
 */
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class GreaterEqualOperatorExpression : CompareOperatorExpression
    {
        public GreaterEqualOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        /// <summary>
        /// Zero (equal operands) and positive results give true: 0 → true, -1 → false.
        /// </summary>
        protected override bool ConvertCompareResult(int compareResult)
        {
            return compareResult >= 0;
        }
    }
}
