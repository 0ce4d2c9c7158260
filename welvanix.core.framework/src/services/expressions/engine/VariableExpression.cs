/*
 * Leaf node for a bare name. It reports that name as accessed and resolves it through whichever
 * environment is passed in. Inside 'a.b' that environment is a
 * PropertyReferenceExpressionEvaluationEnvironment, so the same node then reads a member instead
 * of a variable.
 */
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class VariableExpression : Expression
    {
        public string VariableName { get; }

        public VariableExpression(int startPosition, int endPosition, string variableName) :
            base(startPosition, endPosition)
        {
            VariableName = variableName;
        }


        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            // A plain name is always reported with a false flag.
            return new Dictionary<string, bool>
            {
                { VariableName, false }
            };
        }


        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, expressionEvaluationEnvironment.EvaluateVariableValue(VariableName));
            }
            catch (ExpressionEvaluationException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Wraps plain exceptions, such as a failed member lookup, so that the error
                // carries this node's position.
                throw new ExpressionEvaluationException(exception.Message, this, exception);
            }
        }
    }
}
