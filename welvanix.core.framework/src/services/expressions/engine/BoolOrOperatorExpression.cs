/*
 * Evaluates '||' with C# short-circuiting, and reports the combined bool through
 * ReturnEvaluationResult.
 */
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>
    /// Logical '||' (keyword 'or'). The second operand is evaluated only when the first is false.
    /// </summary>
    internal sealed class BoolOrOperatorExpression : BoolBinaryOperatorExpression
    {
        public BoolOrOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // With a true, 'a or 1 / 0 = 0' gives true without running the division, so no error
            // is raised and no variables are read from the second operand.
            return expressionEvaluationEnvironment.ReturnEvaluationResult(this, FirstOperand.EvaluateBoolValue(expressionEvaluationEnvironment) || SecondOperand.EvaluateBoolValue(expressionEvaluationEnvironment));
        }
    }
}
