/*
 * Reads a script result as a yes/no answer. It is true only when the exit code is zero and the
 * trimmed output means true.
 */
using System;
using welvanix.core.framework.data.scripting;

namespace welvanix.core.framework.extensions
{
    public static class ScriptExecutionResultDataExtension
    {
        public static bool HasTrueResult(this ScriptExecutionResultData scriptExecutionResult)
        {
            // A missing result or any non-zero exit code is false, whatever the output says.
            if (scriptExecutionResult == null || scriptExecutionResult.ExitCode != 0)
                return false;

            if (bool.TryParse(scriptExecutionResult.Result.Trim(), out var boolResult) && boolResult)
                return true;

            // Any positive integer counts as true. Example: "3" is true, while "0" and "-1" fall
            // through to the word checks.
            if (int.TryParse(scriptExecutionResult.Result.Trim(), out var intResult) && intResult > 0)
                return true;

            return scriptExecutionResult.Result.Trim().Equals(@"y", StringComparison.OrdinalIgnoreCase) ||
                   scriptExecutionResult.Result.Trim().Equals(@"yes", StringComparison.OrdinalIgnoreCase) ||
                   scriptExecutionResult.Result.Trim().Equals(@"j", StringComparison.OrdinalIgnoreCase) ||
                   scriptExecutionResult.Result.Trim().Equals(@"ja", StringComparison.OrdinalIgnoreCase);
        }
    }
}
