/*
 * Evaluates expressions in three forms: expression text, LINQ lambdas, and objects whose
 * serialized JSON holds string values of the form "@@...@@". Expression text is compiled once per
 * distinct string and cached, and each lambda instance is compiled once. The overload that takes
 * variables and functions builds a fresh ExpressionEvaluationEnvironment from them and then calls
 * the overload that takes an environment. The debugger flag stays false until Load reads the
 * "expressionDebugger" command-line parameter; ICommandLine is declared a prerequisite at the Load
 * run level for that reason. While the flag is on, each evaluation's debug results are written to
 * the debug log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.expressions.engine;
using Newtonsoft.Json;

namespace welvanix.core.framework.services.expressions
{
    public sealed class ExpressionEvaluator : Service, IExpressionEvaluator, IFeature, IServicePreRequisites
    {
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> linqExpressions = new System.Runtime.CompilerServices.ConditionalWeakTable<object, object>();
        /// <summary>
        /// Keyed by the exact expression text, so two texts that differ only in spacing are
        /// compiled and cached separately.
        /// </summary>
        private readonly ConcurrentDictionary<string, Expression> stringExpressions = new ConcurrentDictionary<string, Expression>();
        /// <summary>
        /// Set only in Load.
        /// </summary>
        private bool debuggerEnabled;

        public T Evaluate<T>(
            string expressionText,
            ExpressionVariableData[] variableValues = null,
            Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions = null)
        {
            // A new environment per call keeps variables and functions from one call out of the
            // next.
            ExpressionEvaluationEnvironment debugger = new ExpressionEvaluationEnvironment(ServiceManager);
            if (debuggerEnabled)
            {
                debugger.StartDebugging(expressionText);
            }

            if (variableValues != null && variableValues.Length > 0)
            {
                foreach (ExpressionVariableData variable in variableValues)
                {
                    debugger.SetVariableValue(variable);
                }
            }

            // A null or empty dictionary registers nothing.
            if ((functions?.Count ?? 0) > 0)
            {
                foreach (KeyValuePair<string, Func<IExpressionEvaluationEnvironment, object[], object>> pair in functions)
                {
                    debugger.RegisterFunction(pair.Key, pair.Value);
                }
            }

            T returnValue = Evaluate<T>(expressionText, debugger);

            if (debuggerEnabled)
            {
                logDebugResults(debugger.GetDebugResults());
                debugger.StopDebugging();
            }

            return returnValue;
        }

        public T Evaluate<T>(string expressionText, IExpressionEvaluationEnvironment evaluationEnvironment)
        {
            // A compile error propagates to the caller and nothing is cached for that text; under
            // concurrency the factory may run more than once, but only one result is stored.
            Expression expression = stringExpressions.GetOrAdd(expressionText, text => new ExpressionCompiler().CompileExpression(expressionText));

            if (debuggerEnabled && evaluationEnvironment is IExpressionEvaluationEnvironmentDebugger evaluationEnvironmentDebugger)
            {
                evaluationEnvironmentDebugger.StartDebugging(expressionText);
            }

            // A direct cast, so the result must already have type T: a boxed int result with T =
            // long throws InvalidCastException, and a null result with a value-type T throws.
            T returnValue = (T)expression.EvaluateValue(evaluationEnvironment);

            if (debuggerEnabled && evaluationEnvironment is IExpressionEvaluationEnvironmentDebugger debugger)
            {
                logDebugResults(debugger.GetDebugResults());
                debugger.StopDebugging();
            }

            return returnValue;
        }

        public TResult Evaluate<TParameter, TResult>(TParameter parameter, System.Linq.Expressions.Expression<Func<TParameter, TResult>> expression)
        {
            // The cached delegate is stored as object and cast back; the key ties it to the same
            // lambda, so the cast matches. The entry goes when its lambda is no longer referenced.
            Func<TParameter, TResult> func = (Func<TParameter, TResult>)linqExpressions.GetValue(expression, ex => ((System.Linq.Expressions.Expression<Func<TParameter, TResult>>)ex).Compile());
            return func(parameter);
        }

        public T EvaluatePropertyValues<T>(T obj, IExpressionEvaluationEnvironment evaluationEnvironment)
        {
            try
            {
                string jsonText = JsonConvert.SerializeObject(obj);
                var evalStart = jsonText.IndexOf("\"@@", StringComparison.Ordinal);
                // A match at index 0, as when obj is itself a string, is not picked up.
                while (evalStart > 0)
                {
                    // Without a closing "@@\"", evalEnd is -1 and Substring throws, which the
                    // outer catch handles.
                    var evalEnd = jsonText.IndexOf("@@\"", evalStart + 3, StringComparison.Ordinal);
                    // The inner text is still JSON-escaped, so it is wrapped in quotes and
                    // deserialized to unescape it; DateParseHandling.None keeps date-like text a
                    // string.
                    string expressionText = JsonConvert.DeserializeObject<string>("\"" + jsonText.Substring(evalStart + 3, evalEnd - evalStart - 3) + "\"", new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                    string evaluationText;
                    try
                    {
                        object evaluationValue = Evaluate<dynamic>(expressionText, evaluationEnvironment);
                        evaluationText = JsonConvert.SerializeObject(evaluationValue);
                    }
                    catch (Exception ex)
                    {
                        // A failing expression is logged and its raw text is used in its place, so
                        // the scan carries on to the next marker.
                        LogError(ex.ToString());
                        evaluationText = expressionText;
                    }

                    // Traced for {"A":"@@1+2@@"}: evalStart is 5 and evalEnd is 11, so the text
                    // from 5 to 13 is replaced by "3", giving {"A":3}.
                    jsonText = jsonText.Substring(0, evalStart) + evaluationText + (jsonText.Length > evalEnd + 3 ? jsonText.Substring(evalEnd + 3) : string.Empty);
                    // The search resumes after the inserted text, so a result that itself contains
                    // "@@ is not evaluated again.
                    evalStart = jsonText.IndexOf("\"@@", evalStart + evaluationText.Length, StringComparison.Ordinal);
                }

                return JsonConvert.DeserializeObject<T>(jsonText);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                // Any failure in the pass returns the original object unchanged.
                return obj;
            }
        }

        public IEnumerable<Type> GetPreRequisiteServiceInterfaceTypes(RunLevel runLevel)
        {
            // Only the Load run level needs ICommandLine; other run levels get null.
            if (runLevel != RunLevel.Load)
            {
                return null;
            }

            return new[] { typeof(ICommandLine) };
        }

        private void logDebugResults(string[] debugResults)
        {
            foreach (string debugResult in debugResults)
            {
                LogDebug(debugResult);
            }
        }

        #region Overrides

        public override IEnumerable<Type> GetImplementedFeatures()
        {
            return new[] { typeof(IExpressionEvaluator) };
        }

        protected override void Load()
        {
            base.Load();
            // The value is lowercased and "enabled" becomes "true", so "Enabled" or "TRUE" turn
            // debugging on. Anything unparsable, such as "disabled" (which becomes "distrue"),
            // leaves the flag false.
            bool.TryParse(GetDependentService<ICommandLine>().GetParameterValue("expressionDebugger", bool.FalseString).ToLower().Replace("enabled", "true"), out debuggerEnabled);
        }

        #endregion
    }
}
