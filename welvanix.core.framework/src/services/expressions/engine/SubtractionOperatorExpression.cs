using System;
using System.Numerics;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Expression for -.</summary>
    internal sealed class SubtractionOperatorExpression : BinaryOperatorExpression
    {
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
        public SubtractionOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand) :
            base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        /// <summary>Evaluates the value of this expression.</summary>
        /// <param name="expressionEvaluationEnvironment">The environment this expression is evaluated in.</param>
        /// <returns>The value of this expression.</returns>
        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // Subtraction follows the same type rules as multiplication. Example: 10L - 3 goes
            // through the long path and gives 7L.
            var firstOperandValue = FirstOperand.EvaluateValue(expressionEvaluationEnvironment);
            var secondOperandValue = SecondOperand.EvaluateValue(expressionEvaluationEnvironment);

            try
            {
                // Double goes first, so 5.5 - a BigInteger converts the BigInteger, and
                // ConvertToDouble rejects it.
                if (firstOperandValue is double || secondOperandValue is double)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToDouble(firstOperandValue) - ConvertToDouble(secondOperandValue));
                }
                else if (firstOperandValue is BigInteger || secondOperandValue is BigInteger)
                {
                    // Brings both operands to BigInteger before they are unboxed.
                    CastOperandValues(ref firstOperandValue, ref secondOperandValue);
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, BigInteger.Subtract((BigInteger)firstOperandValue, (BigInteger)secondOperandValue));
                }
                else if (firstOperandValue is long || secondOperandValue is long)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToLong(firstOperandValue) - ConvertToLong(secondOperandValue));
                }
                else
                {
                    // A byte or short pair lands here and yields an int result; a difference
                    // outside the int range stays long.
                    var difference = (long)ConvertToInt(firstOperandValue) - ConvertToInt(secondOperandValue);
                    if (difference >= int.MinValue && difference <= int.MaxValue)
                    {
                        return expressionEvaluationEnvironment.ReturnEvaluationResult(this, (int)difference);
                    }
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, difference);
                }
            }
            catch (ExpressionEvaluationException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // The original exception is kept as the inner exception, and the error is reported
                // at this node.
                throw new ExpressionEvaluationException(exception.Message, this, exception);
            }
        }
    }
}
