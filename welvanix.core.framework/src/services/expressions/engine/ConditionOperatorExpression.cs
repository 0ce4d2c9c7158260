/*
 * Chooses one of two subexpressions by the bool value of a condition, then reports the chosen
 * value as this node's result.
 */
using System.Collections.Generic;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>
    /// Represents a condition expression in an <see cref="Expression" /> tree, e.g. 'a ? b : c'.
    /// Only the part chosen by the condition is evaluated.
    /// </summary>
    internal sealed class ConditionOperatorExpression : OperatorExpression
    {
        private readonly Expression conditionExpression;
        private readonly Expression truePartExpression;
        private readonly Expression falsePartExpression;

        public ConditionOperatorExpression(int startPosition, int endPosition, Expression conditionExpression, Expression truePartExpression, Expression falsePartExpression)
            : base(startPosition, endPosition)
        {
            this.conditionExpression = conditionExpression;
            this.truePartExpression = truePartExpression;
            this.falsePartExpression = falsePartExpression;
        }

        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            // Variables of both parts are merged even though only one part runs, so the set can
            // name variables a given evaluation never reads.
            return conditionExpression.GetAccessedVariableNames().Merge(truePartExpression.GetAccessedVariableNames()).Merge(falsePartExpression.GetAccessedVariableNames());
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // The condition goes through EvaluateBoolValue, so a value Convert.ToBoolean rejects
            // raises ExpressionEvaluationException. E.g. for 'x > 0 ? x : 0' with x = -2, the
            // condition is false and the result is 0.
            var partExpression = conditionExpression.EvaluateBoolValue(expressionEvaluationEnvironment) ? truePartExpression : falsePartExpression;
            return expressionEvaluationEnvironment.ReturnEvaluationResult(this, partExpression.EvaluateValue(expressionEvaluationEnvironment));
        }
    }
}
