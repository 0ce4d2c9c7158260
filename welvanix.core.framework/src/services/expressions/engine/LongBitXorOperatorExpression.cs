/*
 * Bitwise exclusive OR: both operand values are converted with ConvertToLong and combined, and the
 * result stays a boxed long.
 */
using System;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class LongBitXorOperatorExpression : LongBinaryOperatorExpression
    {
        public LongBitXorOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                // Example: 6 ^ 3 gives 5. A conversion failure is wrapped with this node, while an
                // ExpressionEvaluationException from an operand passes through unchanged.
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToLong(FirstOperand.EvaluateValue(expressionEvaluationEnvironment)) ^ ConvertToLong(SecondOperand.EvaluateValue(expressionEvaluationEnvironment)));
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
