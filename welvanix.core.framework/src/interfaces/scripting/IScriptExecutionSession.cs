/*
 * Runs a given script with execution parameters in a disposable session, optionally passing text
 * output to outputProcessor, and returns the result.
 */
using welvanix.core.framework.data.scripting;
using System;

namespace welvanix.core.framework.interfaces.scripting
{
   public interface IScriptExecutionSession : IDisposable
   {
      ScriptExecutionResultData ExecuteScript(ScriptData script, ScriptExecutionData scriptExecution, Action<string> outputProcessor = null);
   }
}
