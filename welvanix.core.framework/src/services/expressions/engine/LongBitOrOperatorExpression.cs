/*
 * Bitwise OR: both operand values are converted with ConvertToLong and combined, and the result
 * stays a boxed long.
 */
using System;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class LongBitOrOperatorExpression : LongBinaryOperatorExpression
    {
        public LongBitOrOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                var firstValue = ConvertToLong(FirstOperand.EvaluateValue(expressionEvaluationEnvironment));
                var secondValue = ConvertToLong(SecondOperand.EvaluateValue(expressionEvaluationEnvironment));
                // Example: 5 | 2 gives 7. A conversion failure is wrapped with this node, while an
                // ExpressionEvaluationException from an operand passes through unchanged.
                var result = firstValue | secondValue;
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
