/*
 * Computes '/' by checking the operand types itself, in the same order CastOperandValues uses.
 * Both operands are evaluated before the try block, so their own failures are not rewrapped with
 * this node; only conversion and division failures are.
 */
using System;
using System.Numerics;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>
    /// Binary '/' operator. The result type follows the widest operand: double, then BigInteger,
    /// then long, then int. Integer division truncates toward zero, for example 7 / 2 = 3.
    /// </summary>
    internal sealed class DivisionOperatorExpression : BinaryOperatorExpression
    {
        public DivisionOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand) :
            base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }


        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            var firstOperandValue = FirstOperand.EvaluateValue(expressionEvaluationEnvironment);
            var secondOperandValue = SecondOperand.EvaluateValue(expressionEvaluationEnvironment);

            try
            {
                // A double on either side gives floating division, e.g. 7 / 2.0 = 3.5; dividing by
                // zero then yields infinity or NaN instead of an exception.
                if (firstOperandValue is double || secondOperandValue is double)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToDouble(firstOperandValue) / ConvertToDouble(secondOperandValue));
                }
                else if (firstOperandValue is BigInteger || secondOperandValue is BigInteger)
                {
                    // Only this branch calls CastOperandValues, which turns the other operand into
                    // a BigInteger; BigInteger.Divide by zero throws DivideByZeroException, which
                    // is wrapped below.
                    CastOperandValues(ref firstOperandValue, ref secondOperandValue);
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, BigInteger.Divide((BigInteger)firstOperandValue, (BigInteger)secondOperandValue));
                }
                else if (firstOperandValue is long || secondOperandValue is long)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToLong(firstOperandValue) / ConvertToLong(secondOperandValue));
                }
                else
                {
                    // Every other pairing of types ends here, non-numeric values included, and
                    // depends on ConvertToInt; int division by zero throws and is wrapped below.
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToInt(firstOperandValue) / ConvertToInt(secondOperandValue));
                }
            }
            catch (ExpressionEvaluationException)
            {
                // An ExpressionEvaluationException passes through unchanged, keeping the node it
                // already names.
                throw;
            }
            catch (Exception exception)
            {
                // The wrapper names this node, so the error points at the '/' expression's text
                // positions.
                throw new ExpressionEvaluationException(exception.Message, this, exception);
            }
        }
    }
}
