/*
 * Accepts script engine registrations and runs a script execution request, returning its result.
 * saveResult defaults to true and outputProcessor to null, so capturing output is optional.
 */
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.scripting
{
   public interface IScriptExecution : IFeature
   {
      void RegisterScriptEngine(IScriptEngine scriptEngine);
      ScriptExecutionResultData ExecuteScript(ScriptExecutionData scriptExecution, bool saveResult = true, Action<string> outputProcessor = null);
   }
}
