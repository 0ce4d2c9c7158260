/*
 * Multiplies two evaluated operands and picks the result type from the widest operand, in the
 * order double, BigInteger, long, then int. Products of int, short and byte operands that do not
 * fit in an int are returned as long. Errors from the conversions or the arithmetic are rethrown
 * as ExpressionEvaluationException tied to this node.
 */
using System;
using System.Numerics;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class MultiplicationOperatorExpression : BinaryOperatorExpression
    {
        public MultiplicationOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand) :
            base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }


        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // The operands are evaluated outside the try block, so their own exceptions pass
            // through unchanged.
            var firstOperandValue = FirstOperand.EvaluateValue(expressionEvaluationEnvironment);
            var secondOperandValue = SecondOperand.EvaluateValue(expressionEvaluationEnvironment);

            try
            {
                // A single double promotes the product to double; for example, 3 * 2.5 gives 7.5.
                // Operand types that ConvertToDouble rejects raise InvalidCastException, which is
                // wrapped below.
                if (firstOperandValue is double || secondOperandValue is double)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToDouble(firstOperandValue) *
                                                                                         ConvertToDouble(secondOperandValue));
                }
                else if (firstOperandValue is BigInteger || secondOperandValue is BigInteger)
                {
                    CastOperandValues(ref firstOperandValue, ref secondOperandValue);
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, (BigInteger)firstOperandValue * (BigInteger)secondOperandValue);
                }
                else if (firstOperandValue is long || secondOperandValue is long)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToLong(firstOperandValue) * ConvertToLong(secondOperandValue));
                }
                else
                {
                    // Multiplying in long keeps two ints from overflowing. For example, 50000 *
                    // 50000 = 2,500,000,000 exceeds int.MaxValue and is returned as a long, while
                    // 300 * 4 = 1200 comes back as an int.
                    var product = (long)ConvertToInt(firstOperandValue) * ConvertToInt(secondOperandValue);
                    if (product >= int.MinValue && product <= int.MaxValue)
                    {
                        return expressionEvaluationEnvironment.ReturnEvaluationResult(this, (int)product);
                    }
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, product);
                }
            }
            catch (ExpressionEvaluationException)
            {
                // Errors that already carry a node position are passed on without being wrapped
                // again.
                throw;
            }
            catch (Exception exception)
            {
                throw new ExpressionEvaluationException(exception.Message, this, exception);
            }
        }
    }
}
