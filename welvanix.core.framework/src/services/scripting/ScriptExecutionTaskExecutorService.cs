/*
 * Runs one script as a task-engine task: it checks the scripting license, passes the parameter's
 * execution data to the injected script execution service, and stores the returned result on the
 * task result value. Afterwards it logs how the run ended, optionally deletes the script, and sets
 * the task state. Errors from running or deleting the script are logged or discarded, not rethrown
 * to the engine.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.services.tasks.taskEngine;
using System;
using System.Threading;

namespace welvanix.core.framework.services.scripting
{
    public sealed class ScriptExecutionTaskExecutorService : TaskExecutorService<ScriptExecutionTaskParameter,
        ScriptExecutionTaskResult>
    {
        /// <summary>
        /// Set by injection at the Activate run level, like the two fields below; ExecuteTask uses
        /// them without null checks.
        /// </summary>
        [InjectedService(RunLevel.Activate)] private ILicenseStorage licenseStorage;

        [InjectedService(RunLevel.Activate)] private IScriptExecution scriptExecution;

        [InjectedService(RunLevel.Activate)] private IScriptStorage scriptStorage;

        public override string TaskTypeId => "welvanix.script.execution";

        /// <summary>
        /// Runs one script as a task. The task is always marked Completed, even when the run failed
        /// or no license is present; failures only show in the log and in the stored result.
        /// </summary>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, ScriptExecutionTaskParameter parameter,
                                            ScriptExecutionTaskResult previousValue, TaskResultData result, ScriptExecutionTaskResult resultValue,
                                            ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent,
                                            ManualResetEvent terminateTaskEngineEvent)
        {
            // Without a license this returns before the script runs, before any deletion and
            // before TaskState is set below.
            if (!licenseStorage.IsLicensed("welvanix.scripting"))
            {
                LogError("Script execution is not licensed!");
                return;
            }

            try
            {
                LogInfo("Starting execution of script " + parameter.ScriptExecution.ScriptId + " on host " +
                        parameter.ScriptExecution.Host);

                // The result is saved to script storage by ExecuteScript as well as placed in the
                // task result.
                resultValue.ScriptExecutionResult = scriptExecution.ExecuteScript(parameter.ScriptExecution);
            }
            catch (Exception e)
            {
                LogError($"Error while executing script: {e}");
            }
            finally
            {
                // If ExecuteScript threw, ScriptExecutionResult keeps its earlier value, which may
                // be null, hence the null-conditional checks. A null or empty ErrorOutput takes
                // the info branch. For ErrorOutput ["a","b"], the message ends ":" followed by "
                // - a" and "  - b" on separate lines.
                if (resultValue.ScriptExecutionResult?.ErrorOutput?.Length > 0)
                    LogError("Finished execution of script " + parameter.ScriptExecution.ScriptId +
                             " with errors on host " + parameter.ScriptExecution.Host + ":" + Environment.NewLine +
                             "  - " + string.Join(Environment.NewLine + "  - ",
                                 resultValue.ScriptExecutionResult.ErrorOutput));
                else
                    LogInfo("Finished execution of script " + parameter.ScriptExecution.ScriptId + " on host " +
                            parameter.ScriptExecution.Host);

                try
                {
                    // Deletion runs even when execution failed, and any error from it is
                    // discarded.
                    if (parameter.DeleteScriptAfterExecution)
                        scriptStorage.DeleteScript(parameter.ScriptExecution.ScriptId);
                }
                catch
                {
                }
            }

            // Reached after a successful run and after a caught exception alike, so the state does
            // not tell the two apart.
            result.TaskState = TaskStates.Succeeded;
        }
    }
}
