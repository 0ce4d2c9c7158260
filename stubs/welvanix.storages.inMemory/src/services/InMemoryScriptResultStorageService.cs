// Stand-in for SQL Server: the script storage in memory with the scripts' execution results, in place of 019's MsSqlScriptStorageService
// (the framework's InMemoryScriptStorageService keeps the scripts and no results).
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.services.scripting;

namespace welvanix.storages.inMemory.services
{
    /// <summary>
    /// The execution results of each script in the order they were added.
    /// </summary>
    public sealed class InMemoryScriptResultStorageService : InMemoryScriptStorageService
    {
        private readonly List<ScriptExecutionResultData> results = new List<ScriptExecutionResultData>();

        public override void AddScriptExecutionResult(ScriptExecutionResultData scriptExecutionResult)
        {
            lock (results)
                results.Add(scriptExecutionResult);
        }

        public override ScriptExecutionResultData[] GetScriptExecutionResults(string scriptId, int firstIndex, int count)
        {
            lock (results)
                return results.Where(result => string.Equals(result.ScriptId, scriptId, StringComparison.OrdinalIgnoreCase)).Skip(firstIndex).Take(count).ToArray();
        }

        public override void DeleteScriptExecutionResults(string scriptId, Guid[] executionResultIds)
        {
            lock (results)
                results.RemoveAll(result => string.Equals(result.ScriptId, scriptId, StringComparison.OrdinalIgnoreCase) && executionResultIds.Contains(result.Id));
        }
    }
}
