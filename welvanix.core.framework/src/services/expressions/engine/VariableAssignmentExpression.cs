/*
 * Evaluates the value expression, stores the result in the environment under the fixed variable
 * name, and yields that same value, so an assignment can sit inside a larger expression.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class VariableAssignmentExpression : Expression
    {
        private readonly string variableName;
        private readonly Expression valueExpression;

        public VariableAssignmentExpression(
            int startPosition,
            int endPosition,
            string variableName,
            Expression valueExpression)
            : base(startPosition, endPosition)
        {
            this.variableName = variableName;
            this.valueExpression = valueExpression;
        }

        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            // Adds the assigned name, marked true, to the names read by the value expression; an
            // existing entry for that name is overwritten with true.
            Dictionary<string, bool> variableNames = valueExpression.GetAccessedVariableNames() ?? new Dictionary<string, bool>();
            variableNames[variableName] = true;
            return variableNames;
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // Evaluated outside the try, so failures in the value expression are not wrapped with
            // this node; only failures while storing or reporting are.
            object value = valueExpression.EvaluateValue(expressionEvaluationEnvironment);

            try
            {
                expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData(variableName, value));
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, value);
            }
            catch (ExpressionEvaluationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ExpressionEvaluationException(ex.Message, this, ex);
            }
        }
    }
}
