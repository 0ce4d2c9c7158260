/*
 * Adds two operand values using the first rule that matches, in this order: DBNull on either side,
 * both strings, double, BigInteger, long, then int. Any other pair is concatenated as text. Each
 * result goes through ReturnEvaluationResult.
 */
using System;
using System.Numerics;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class AdditionOperatorExpression : BinaryOperatorExpression
    {
        public AdditionOperatorExpression(
            int startPosition,
            int endPosition,
            Expression firstOperand,
            Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            object firstValue = FirstOperand.EvaluateValue(expressionEvaluationEnvironment);
            object secondValue = SecondOperand.EvaluateValue(expressionEvaluationEnvironment);

            // DBNull on either side forces string concatenation; a null operand here is treated
            // as empty.
            if (firstValue == DBNull.Value || secondValue == DBNull.Value)
            {
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, firstValue?.ToString() + secondValue?.ToString());
            }
            // Only two strings take this branch; a string paired with a number falls through to
            // the numeric checks below.
            if (firstValue is string && secondValue is string)
            {
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, (string)firstValue + (string)secondValue);
            }
            // Double is checked before every integer type, so 1 + 2.5 yields 3.5.
            if (firstValue is double || secondValue is double)
            {
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToDouble(firstValue) + ConvertToDouble(secondValue));
            }
            if (firstValue is BigInteger || secondValue is BigInteger)
            {
                // The casts below need both values to be BigInteger once this call returns.
                CastOperandValues(ref firstValue, ref secondValue);
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, BigInteger.Add((BigInteger)firstValue, (BigInteger)secondValue));
            }
            if (firstValue is long || secondValue is long)
            {
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToLong(firstValue) + ConvertToLong(secondValue));
            }
            if (firstValue is int || secondValue is int)
            {
                // A sum outside the int range stays long.
                var sum = (long)ConvertToInt(firstValue) + ConvertToInt(secondValue);
                // For example, int.MaxValue + 1 is 2147483648, so it is returned as a long rather
                // than wrapping to a negative int.
                if (sum >= int.MinValue && sum <= int.MaxValue)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, (int)sum);
                }
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, sum);
            }

            // Reached for pairs such as bool and null; a null counts as empty, so true + null
            // gives "True".
            string firstString = firstValue != null ? firstValue.ToString() : string.Empty;
            string secondString = secondValue != null ? secondValue.ToString() : string.Empty;
            return expressionEvaluationEnvironment.ReturnEvaluationResult(this, firstString + secondString);
        }
    }
}
