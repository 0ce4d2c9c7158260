/*
 * Remainder operator whose result type depends on the operands: double if either is a double,
 * BigInteger if either is a BigInteger, otherwise long arithmetic.
 */
using System;
using System.Numerics;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class ModuloOperatorExpression : BinaryOperatorExpression
    {
        public ModuloOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // Operands are evaluated before the try block, so their failures propagate without
            // being wrapped by this node.
            var firstValue = FirstOperand.EvaluateValue(expressionEvaluationEnvironment);
            var secondValue = SecondOperand.EvaluateValue(expressionEvaluationEnvironment);

            try
            {
                if (firstValue is double || secondValue is double)
                {
                    // Double remainder keeps the dividend's sign and does not throw on zero: 7.5 %
                    // 2 gives 1.5, and x % 0 gives NaN.
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToDouble(firstValue) % ConvertToDouble(secondValue));
                }

                if (firstValue is BigInteger || secondValue is BigInteger)
                {
                    // CastOperandValues adjusts both values first, so that both can be cast to
                    // BigInteger; a zero divisor makes Remainder throw DivideByZeroException,
                    // which is wrapped.
                    CastOperandValues(ref firstValue, ref secondValue);
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, BigInteger.Remainder((BigInteger) firstValue, (BigInteger) secondValue));
                }

                // Integer remainder takes the dividend's sign, so -7 % 3 gives -1; a zero divisor
                // throws DivideByZeroException, which is wrapped.
                var result = ConvertToLong(firstValue) % ConvertToLong(secondValue);
                // A result within the int range is narrowed to int; any other result stays long.
                if (result >= int.MinValue && result <= int.MaxValue)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, Convert.ToInt32(result));
                }

                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, result);
            }
            catch (ExpressionEvaluationException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ExpressionEvaluationException(e.Message, this, e);
            }
        }
    }
}
