/*
 * The environment an expression is evaluated in: it lists and sets variables, evaluates variable
 * and function values by name, and takes each result through ReturnEvaluationResult, which returns
 * an object. Context gives access to the ServiceManager.
 */
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.services;
using welvanix.core.framework.services.expressions.engine;

namespace welvanix.core.framework.interfaces.expressions
{
    public interface IExpressionEvaluationEnvironment
    {
        ServiceManager Context { get; }

        string[] GetVariableNames();
        void SetVariableValue(ExpressionVariableData variableValue);

        object EvaluateVariableValue(string variableName);
        object EvaluateFunctionValue(Expression expression, string functionName, object[] parameterValues);
        object ReturnEvaluationResult(Expression expression, object result);
    }
}
