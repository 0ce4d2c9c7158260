/*
 * Indexing into a list value: the first operand must evaluate to an IList and the second to an int
 * position.
 */
using System;
using System.Collections;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class IndexOperatorExpression : BinaryOperatorExpression
    {
        public IndexOperatorExpression(int startPosition, int endPosition, Expression listValueExpression, Expression indexExpression) : base(startPosition, endPosition, listValueExpression, indexExpression)
        {
        }
        
        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                var list = (IList) FirstOperand.EvaluateValue(expressionEvaluationEnvironment);
                var index = SecondOperand.EvaluateIntValue(expressionEvaluationEnvironment);
                // A value that is not an IList fails the cast, and an index outside the list makes
                // the indexer throw; both are wrapped with this node, while an
                // ExpressionEvaluationException from an operand passes through unchanged.
                return list[index];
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
