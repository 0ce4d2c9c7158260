/*
 * Left shift of a long value by a count taken from the second operand, both converted with
 * ConvertToLong.
 */
using System;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class LongBitShiftLeftOperatorExpression : LongBinaryOperatorExpression
    {
        public LongBitShiftLeftOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                // The count is narrowed to int, and C# uses only its low six bits for a long
                // shift: 1 << 3 gives 8, and 1 << 64 gives 1.
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertToLong(FirstOperand.EvaluateValue(expressionEvaluationEnvironment)) << (int)ConvertToLong(SecondOperand.EvaluateValue(expressionEvaluationEnvironment)));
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
