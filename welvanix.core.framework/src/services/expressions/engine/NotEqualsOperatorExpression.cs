using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Represents a not equals expression in an  <see cref="Expression" /> tree, e.g. 'a != b'.</summary>
    internal sealed class NotEqualsOperatorExpression : CompareOperatorExpression
    {
        /// <summary>Initialize the new instance of the <see cref="NotEqualsOperatorExpression" /> class.</summary>
        /// <param name="startPosition">
        ///     The position of the first character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="endPosition">
        ///     The position after the last character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="firstOperand">The left operand of the binary operator.</param>
        /// <param name="secondOperand">The right operand of the binary operator.</param>
        public NotEqualsOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand) :
            base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }


        /// <summary>
        /// Any nonzero ordering result counts as not equal. Only zero means the operands compare
        /// equal.
        /// </summary>
        protected override bool ConvertCompareResult(int compareResult)
        {
            return compareResult != 0;
        }
    }
}
