/*
 * Executes a script statement that calls a named script procedure. It emits the document text
 * before the statement and looks the procedure up. It then checks the argument count and binds
 * each evaluated argument, passed through the clone delegate, to a parameter name in a child
 * environment. The procedure's script then writes into the output, and a named result variable
 * receives the procedure result in the caller's environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
    internal sealed class CallScriptProcedureStatement : Statement
    {
        private readonly Func<object, object> clone;

        public CallScriptProcedureStatement(Func<object, object> clone, int startPosition, int endPosition, int tokenIndex) : base(startPosition, endPosition, tokenIndex)
        {
            this.clone = clone;
        }

        public string ResultVariableName { get; set; }
        public string Name { get; set; }
        public string[] ParameterValueExpressions { get; set; }

        internal override void ExecuteCommand(StringBuilder result, string document, ref int documentPosition,
            IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment)
        {
            ScriptProcedureData scriptProcedure;
            IScriptExecutionEnvironment documentScriptEnvironment;
            ExpressionEvaluationEnvironment parameterEnvironment;
            try
            {
                // Text up to the statement start is emitted first, so the output keeps document
                // order.
                AppendToResult(result, document, documentPosition, StartPosition - 1, scriptEnvironment);

                scriptProcedure = scriptEnvironment.GetScriptProcedure(Name);
                documentScriptEnvironment = scriptProcedure.DocumentScript as IScriptExecutionEnvironment;
                // A procedure with two parameters called with three values throws "expect 2
                // parameter(s), but 3 value(s)".
                if (scriptProcedure.Parameters.Length != ParameterValueExpressions.Length)
                {
                    throw new ArgumentException(
                        string.Format("Parameters mismatch: script procedure expect {0} parameter(s), but {1} value(s) are given.",
                            scriptProcedure.Parameters.Length, ParameterValueExpressions.Length));
                }

                // If the procedure's script is itself a script execution environment, its globals
                // are added to the child environment; otherwise a plain child of the caller's
                // environment is used.
                parameterEnvironment = documentScriptEnvironment?.AddGlobals(new ExpressionEvaluationEnvironment(expressionEnvironment, true, true, true, false)) ??
                                       new ExpressionEvaluationEnvironment(expressionEnvironment, true, true, true, false);
                // Arguments are evaluated in the caller's environment, so one parameter cannot
                // refer to another.
                var parameterValues = ParameterValueExpressions.Select(parameterValueExpression =>
                        (object) scriptEnvironment.GetExpression(parameterValueExpression)
                            .EvaluateValue(expressionEnvironment))
                    .ToArray();
                for (var index = 0; index < parameterValues.Length; index++)
                {
                    parameterEnvironment.SetVariableValue(new ExpressionVariableData(scriptProcedure.Parameters[index],
                        clone(parameterValues[index])));
                }

                // A result slot is pushed before execution; it is read and removed afterwards when
                // a result variable is named.
                if (documentScriptEnvironment != null)
                {
                    documentScriptEnvironment.AddProcedureResult();
                }
            }
            catch
            {
                // Setup failures record this statement's token index before rethrowing; failures
                // during execution below are not caught here.
                scriptEnvironment.SetErrorTokenIndex(TokenIndex);
                throw;
            }

            // With parallel execution the script returns its output, which is appended; otherwise
            // it writes into result directly.
            if (IsParallelExecutionSupported())
            {
                result.Append(scriptProcedure.DocumentScript.Execute(parameterEnvironment, null));
            }
            else
            {
                scriptProcedure.DocumentScript.Execute(parameterEnvironment, result);
            }

            if (!string.IsNullOrEmpty(ResultVariableName))
            {
                expressionEnvironment.SetVariableValue(new ExpressionVariableData(ResultVariableName, documentScriptEnvironment?.GetProcedureResult()));
                documentScriptEnvironment?.RemoveProcedureResult();
            }

            // Resumes the caller just past the statement's closing position.
            documentPosition = EndPosition + 1;
        }

        public override Dictionary<string, bool> GetAccessedVariableNames(IScriptExecutionEnvironment scriptEnvironment)
        {
            // The result variable is listed with true; without one the dictionary starts as null
            // and is built from the argument expressions through Merge.
            var result = ResultVariableName == null ? null : new Dictionary<string, bool>
            {
                {ResultVariableName, true}
            };
            foreach (var parameterValueExpression in ParameterValueExpressions)
            {
                result = result.Merge(scriptEnvironment.GetExpression(parameterValueExpression).GetAccessedVariableNames());
            }

            return result;
        }
    }
}
