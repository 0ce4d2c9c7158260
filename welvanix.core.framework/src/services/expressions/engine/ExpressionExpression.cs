/*
 * Tree node for an expression block written between ExpressionBegin and ExpressionEnd tokens and
 * built by ExpressionCompiler. It reports the inner expression's variable names unchanged. During
 * evaluation it passes itself and the inner expression to the environment's ReturnEvaluationResult
 * instead of evaluating the inner one directly.
 */
using System.Collections.Generic;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class ExpressionExpression : Expression
    {
        private readonly Expression expression;

        public ExpressionExpression(int startPosition, int endPosition, Expression expression) : base(startPosition, endPosition)
        {
            this.expression = expression;
        }

        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            return expression.GetAccessedVariableNames();
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            return expressionEvaluationEnvironment.ReturnEvaluationResult(this, expression);
        }
    }
}
