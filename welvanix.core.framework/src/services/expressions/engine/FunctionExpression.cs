/*
 * Represents a call to a named function. Every parameter expression is evaluated left to right,
 * and the values are handed to the environment, which resolves the name and computes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class FunctionExpression : Expression
    {
        private readonly string functionName;
        private readonly Expression[] parameterExpressions;

        public FunctionExpression(int startPosition, int endPosition, string functionName, Expression[] parameterExpressions)
            : base(startPosition, endPosition)
        {
            this.functionName = functionName;
            this.parameterExpressions = parameterExpressions;
        }

        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            Dictionary<string, bool> variableNames = null;

            // With no parameters the loop never runs and null is returned.
            foreach (Expression parameterExpression in parameterExpressions)
            {
                variableNames = variableNames.Merge(parameterExpression.GetAccessedVariableNames());
            }

            return variableNames;
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                return expressionEvaluationEnvironment.ReturnEvaluationResult(
                    this,
                    expressionEvaluationEnvironment.EvaluateFunctionValue(this, functionName, parameterExpressions.Select(parameterExpression => parameterExpression.EvaluateValue(expressionEvaluationEnvironment)).ToArray()));
            }
            catch (ExpressionEvaluationException)
            {
                // An error that already names a node passes through unchanged, keeping the
                // innermost failing node.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped with this call as its node, and its message is
                // kept.
                throw new ExpressionEvaluationException(ex.Message, this, ex);
            }
        }
    }
}
