/*
 * Outermost node of a parsed expression: it spans the whole text, from 0 to its last index, and
 * passes variable queries and evaluation to the wrapped root. Evaluation errors leave it carrying
 * the full expression text. An ExpressionEvaluationException gets the text set and is rethrown
 * with its stack intact; any other exception is wrapped with this node as the failing expression.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class FrameExpression : Expression
    {
        private readonly Expression expression;
        private readonly string expressionText;

        public FrameExpression(string expressionText, Expression expression)
            : base(0, expressionText.Length - 1)
        {
            this.expressionText = expressionText;
            this.expression = expression;
        }

        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            var result = this.expression.GetAccessedVariableNames();
            // A null result from the root becomes an empty dictionary, so callers never receive
            // null.
            return result ?? new Dictionary<string, bool>();
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                return this.expression.EvaluateValue(expressionEvaluationEnvironment);
            }
            catch (ExpressionEvaluationException e)
            {
                e.ExpressionText = expressionText;
                throw;
            }
            catch (Exception e)
            {
                throw new ExpressionEvaluationException(e.Message, this, e) {ExpressionText = expressionText};
            }
        }
    }
}
