/*
 * Right shift of a long value by a count taken from the second operand, both converted with
 * ConvertToLong.
 */
using System;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class LongBitShiftRightOperatorExpression : LongBinaryOperatorExpression
    {
        public LongBitShiftRightOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                // A right shift on long keeps the sign, so -8 >> 1 gives -4, and only the low six
                // bits of the count are used, so a count of 64 shifts by 0.
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToLong(FirstOperand.EvaluateValue(expressionEvaluationEnvironment)) >> (int)ConvertToLong(SecondOperand.EvaluateValue(expressionEvaluationEnvironment)));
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
