/*
 * Stores scripts, script libraries and script execution results. Scripts are added as ScriptData
 * and fetched by string id, while libraries are added as raw bytes and read back only as
 * information records. Execution results are read per script id in pages given by a first index
 * and count, and deleted by Guid ids.
 */
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.data.scripting.library;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.scripting
{
   public interface IScriptStorage : IFeature
   {
      string[] GetScriptIds();

      string[] GetScriptLibraryIds();

      void AddScript(ScriptData script);

      void AddScriptLibrary(byte[] scriptLibraryBytes);

      ScriptData GetScript(string scriptId);

      ScriptLibraryInformationData GetScriptLibraryInformation(string scriptLibraryId);

      void DeleteScript(string scriptId);

      void DeleteScriptLibrary(string scriptLibraryId);

      void AddScriptExecutionResult(ScriptExecutionResultData scriptExecutionResult);

      ScriptExecutionResultData[] GetScriptExecutionResults(string scriptId, int firstIndex, int count);

      void DeleteScriptExecutionResults(string scriptId, Guid[] executionResultIds);
   }
}
