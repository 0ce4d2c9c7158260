/*
 * Wraps a parenthesized subexpression. It keeps its own text positions and forwards both variable
 * lookup and evaluation unchanged.
 */
using System.Collections.Generic;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Represents a bracketed expression in an <see cref="Expression" /> tree, e.g. '(a + b)'.</summary>
    internal sealed class BracketExpression : Expression
    {
        private readonly Expression expression;

        public BracketExpression(int startPosition, int endPosition, Expression expression) : base(startPosition, endPosition)
        {
            this.expression = expression;
        }

        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            return expression.GetAccessedVariableNames();
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // The inner node's result is returned as is; this node is not passed to
            // ReturnEvaluationResult.
            return expression.EvaluateValue(expressionEvaluationEnvironment);
        }
    }
}
