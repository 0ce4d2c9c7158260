using System.Collections.Generic;
using System.Numerics;
using welvanix.core.framework.extensions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Base class for expressions that represent a binary operator.</summary>
    internal abstract class BinaryOperatorExpression : OperatorExpression
    {
        /// <summary>Reference to the left operand of the binary operator.</summary>
        protected readonly Expression FirstOperand;

        /// <summary>Reference to the right operand of the binary operator.</summary>
        protected readonly Expression SecondOperand;


        /// <summary>Constructor.</summary>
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
        protected BinaryOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand) :
            base(startPosition, endPosition)
        {
            this.FirstOperand = firstOperand;
            this.SecondOperand = secondOperand;
        }


        /// <summary>Gets the variable names that are accessed while evaluating this expression.</summary>
        /// <returns>A dictionary containing all the variables names (including boolean flags for 'IsLocationPath').</returns>
        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            return FirstOperand.GetAccessedVariableNames().Merge(SecondOperand.GetAccessedVariableNames());
        }


        /// <summary>
        /// Brings both operand values to the widest type of the pair: double, then BigInteger, then
        /// long, then int.
        /// </summary>
        protected void CastOperandValues(ref object firstValue, ref object secondValue)
        {
            if (firstValue is double || secondValue is double)
            {
                firstValue = ConvertToDouble(firstValue);
                secondValue = ConvertToDouble(secondValue);
            }
            else if (firstValue is BigInteger || secondValue is BigInteger)
            {
                firstValue = firstValue is BigInteger ? firstValue : new BigInteger(ConvertToLong(firstValue));
                secondValue = secondValue is BigInteger ? secondValue : new BigInteger(ConvertToLong(secondValue));
            }
            else if (firstValue is long || secondValue is long)
            {
                firstValue = ConvertToLong(firstValue);
                secondValue = ConvertToLong(secondValue);
            }
            else if (firstValue is int || secondValue is int)
            {
                firstValue = ConvertToInt(firstValue);
                secondValue = ConvertToInt(secondValue);
            }
        }
    }
}
