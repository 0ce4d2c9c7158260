/*
 * Negates its single operand. EvaluateBoolValue converts the operand with Convert.ToBoolean, and a
 * failed conversion surfaces as an ExpressionEvaluationException for the operand node.
 */
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Logical '!' (keyword 'not').</summary>
    internal sealed class BoolNotOperatorExpression : UnaryOperatorExpression
    {
        public BoolNotOperatorExpression(int startPosition, int endPosition, Expression operand) : base(startPosition, endPosition, operand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            return expressionEvaluationEnvironment.ReturnEvaluationResult(this, !Operand.EvaluateBoolValue(expressionEvaluationEnvironment));
        }
    }
}
