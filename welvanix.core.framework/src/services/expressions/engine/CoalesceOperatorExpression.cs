/*
 * Returns the first operand's value unless it is null, and only in that case evaluates the second
 * operand.
 */
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class CoalesceOperatorExpression : BinaryOperatorExpression
    {
        public CoalesceOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // Unlike the other nodes here, the result is not passed through
            // ReturnEvaluationResult, and DBNull counts as a value, not as null.
            return FirstOperand.EvaluateValue(expressionEvaluationEnvironment) ?? SecondOperand.EvaluateValue(expressionEvaluationEnvironment);
        }
    }
}
