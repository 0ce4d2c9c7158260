/*
 * Expression debugging: StartDebugging takes the expression text, GetDebugResults returns the
 * results as strings, and StopDebugging ends the session.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.expressions
{
    public interface IExpressionEvaluationEnvironmentDebugger
    {
        void StartDebugging(string expressionText);
        string[] GetDebugResults();
        void StopDebugging();
    }
}
