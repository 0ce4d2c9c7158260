/*
 * Bitwise complement of a single operand after conversion with ConvertToLong, producing a long.
 */
using System;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class LongBitInvertOperatorExpression : UnaryOperatorExpression
    {
        public LongBitInvertOperatorExpression(int startPosition, int endPosition, Expression operand) : base(startPosition, endPosition, operand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                // Every bit is flipped, so ~5 gives -6 and ~0 gives -1.
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ~ConvertToLong(Operand.EvaluateValue(expressionEvaluationEnvironment)));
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
