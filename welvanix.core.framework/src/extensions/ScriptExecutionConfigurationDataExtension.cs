/*
 * Builds a ScriptExecutionData from a stored script configuration. It fills the environment with
 * every variable the evaluation environment reports, then lets configured entries add to or
 * override them. Configured values of the form "@@expression@@" are evaluated first.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.security;

namespace welvanix.core.framework.extensions
{
    public static class ScriptExecutionConfigurationDataExtension
    {
        public static ScriptExecutionData ConvertToScriptExecution(this ScriptExecutionConfigurationData scriptExecutionConfiguration, ICredentialStorage credentialStorage, IExpressionEvaluator expressionEvaluator, IExpressionEvaluationEnvironment environment)
        {
            var scriptExecutionEnvironment = new Dictionary<string, object>();

            // Environment variables are copied first, so a configured entry with the same key
            // replaces them.
            var evaluationNames = environment.GetVariableNames();
            foreach (var evaluationName in evaluationNames)
            {
                scriptExecutionEnvironment[evaluationName] =
                    environment.EvaluateVariableValue(evaluationName);
            }

            if (scriptExecutionConfiguration.ScriptExecutionEnvironment?.Count > 0)
            {
                foreach (var environmentItemKey in scriptExecutionConfiguration.ScriptExecutionEnvironment.Keys)
                {
                    var environmentItemValue =
                        scriptExecutionConfiguration.ScriptExecutionEnvironment[environmentItemKey];
                    // Only strings longer than four characters that start and end with "@@" are
                    // expressions. This guarantees a non-empty inner text. Example: "@@a+b@@" is
                    // evaluated as "a+b". Every other value is stored unchanged.
                    if (environmentItemValue is string stringValue &&
                        !string.IsNullOrWhiteSpace(stringValue) && stringValue.Length > 4 &&
                        stringValue.StartsWith("@@", StringComparison.Ordinal) &&
                        stringValue.EndsWith("@@", StringComparison.Ordinal))
                    {
                        environmentItemValue =
                            expressionEvaluator.Evaluate<object>(stringValue.Substring(2, stringValue.Length - 4),
                                environment);
                    }

                    scriptExecutionEnvironment[environmentItemKey] = environmentItemValue;
                }
            }

            return new ScriptExecutionData
            {
                ScriptId = scriptExecutionConfiguration.ScriptId,
                CredentialId =
                    credentialStorage.GetCredentialId(scriptExecutionConfiguration.LoginAccountId,
                        scriptExecutionConfiguration.LoginAccountType, scriptExecutionConfiguration.LoginAccountClaim),
                Host = scriptExecutionConfiguration.Host,
                LoginType = 2,
                ScriptExecutionEnvironment = scriptExecutionEnvironment
            };
        }
    }
}
