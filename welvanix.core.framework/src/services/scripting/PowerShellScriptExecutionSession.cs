/*
 * Runs script text in one PowerShell runspace that the constructor opens and that every
 * ExecuteScript call reuses until Dispose. The constructor builds a WSMan connection when a user
 * name or host is given, and a local runspace otherwise. ExecuteScript merges the script's initial
 * environment with the per-execution environment and converts JSON values with getPowerShellValue.
 * It then sets those values as session variables, runs the script in a new pipeline and returns
 * JSON-serialized output, timing, exit code and error text. Because the runspace is shared,
 * variables set here stay visible to later scripts in the same session.
 */
using welvanix.core.framework.converter;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.services.scripting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace welvanix.core.framework.services.scripting
{
    public sealed class PowerShellScriptExecutionSession : ScriptExecutionSession
    {
        /// <summary>
        /// Set only when both a user name and a password are given; otherwise it stays null, and
        /// that null is still handed to scripts as CURRENT_SESSION_CREDENTIAL.
        /// </summary>
        private readonly PSCredential credential;

        private readonly Runspace runspace;
        private readonly ServiceManager serviceManager;

        public PowerShellScriptExecutionSession(ServiceManager serviceManager, string userName, SecureString password,
            string host) : base(serviceManager, userName, password, host)
        {
            this.serviceManager = serviceManager;

            // A user name alone, with no host, still leads to a WSMan connection rather than a
            // local runspace; ComputerName then keeps the WSManConnectionInfo default.
            if (UserName != null || !string.IsNullOrEmpty(Host))
            {
                var connection = new WSManConnectionInfo();

                if (UserName != null && Password != null)
                    connection.Credential = credential = new PSCredential(UserName, Password);

                if (!string.IsNullOrEmpty(Host))
                {
                    connection.EnableNetworkAccess = true;
                    connection.ComputerName = string.IsNullOrEmpty(Host) ? null : Host;
                }

                runspace = RunspaceFactory.CreateRunspace(connection);
            }
            else
            {
                runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
            }

            // A connection or authentication failure while opening surfaces as an exception from
            // this constructor, so no half-built session is returned.
            runspace.Open();
        }

        public override ScriptExecutionResultData ExecuteScript(ScriptData script,
            ScriptExecutionData scriptExecution, Action<string> outputProcessor = null)
        {
            // The second argument, true, makes PowerShell treat ScriptText as a script body rather
            // than the name of a command.
            var command = new Command(script.ScriptText, true);
            // Keys are case-insensitive like PowerShell variable names, and the execution
            // environment overrides the initial one. For example, "Path" in the initial
            // environment and "PATH" in the execution environment leave one entry keyed "Path"
            // with the execution value.
            var scriptEnvironment = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (var environmentVariable in
                script.InitialScriptExecutionEnvironment ?? new Dictionary<string, object>())
                scriptEnvironment[environmentVariable.Key] = getPowerShellValue(environmentVariable.Value);

            foreach (var environmentVariable in
                scriptExecution.ScriptExecutionEnvironment ?? new Dictionary<string, object>())
                scriptEnvironment[environmentVariable.Key] = getPowerShellValue(environmentVariable.Value);

            foreach (var variable in scriptEnvironment)
                runspace.SessionStateProxy.SetVariable(variable.Key, variable.Value);

            // Set again on every run, so the variable reflects this session's credential even if
            // an earlier script in the shared runspace reassigned it.
            runspace.SessionStateProxy.SetVariable("CURRENT_SESSION_CREDENTIAL", credential);

            using (var pipeline = runspace.CreatePipeline())
            {
                // User comes from the IEnvironment feature as domain, a backslash, then user name.
                // Output starts empty and is not filled anywhere in this method.
                var executionResult = new ScriptExecutionResultData
                {
                    Id = Guid.NewGuid(),
                    ScriptId = scriptExecution.ScriptId,
                    User = ServiceManager.GetFeature<IEnvironment>().UserDomainName + "\\" +
                           ServiceManager.GetFeature<IEnvironment>().UserName,
                    Output = Array.Empty<string>(),
                    StartTime = ServiceManager.GetFeature<ICurrentTime>().GetCurrentUtcTime(),
                    Host = scriptExecution.Host,
                    ExecutionEnvironment = scriptEnvironment
                };

                pipeline.Commands.Add(command);

                var executionTime = Stopwatch.StartNew();

                try
                {
                    // ReferenceLoopHandling.Ignore skips the cyclic references that PowerShell
                    // object graphs can contain, and PsObjectJsonConverter is used for every
                    // serialization below.
                    var psObjectSerializerSettings = new JsonSerializerSettings
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                        Converters = new List<JsonConverter> { new PsObjectJsonConverter() }
                    };

                    if (outputProcessor != null)
                        pipeline.Output.DataReady += (sender, args) =>
                        {
                            var output = sender as PipelineReader<PSObject>;

                            if (output == null) return;

                            var asString = JsonConvert.SerializeObject(output.Read(), Formatting.None,
                                psObjectSerializerSettings);

                            outputProcessor.Invoke(asString);
                        };

                    var result = pipeline.Invoke();

                    // One result is serialized as that object and any other count as a JSON array.
                    // For example, a single string ok gives "ok", while zero results give [].
                    executionResult.Result = JsonConvert.SerializeObject(result.Count == 1 ? (object)result[0] : result,
                        Formatting.None, psObjectSerializerSettings);

                    // 2 marks failure, both for non-terminating errors here and for the exceptions
                    // caught below; 0 is success.
                    executionResult.ExitCode = pipeline.HadErrors ? 2 : 0;
                }
                catch (Win32Exception e)
                {
                    serviceManager
                        ?.GetFeature<ILogger>()
                        ?.Error("PowerShellScriptExecutionSession",
                            $"PowerShellScriptExecutionSession - ExecuteScript: Win32Error {e}");

                    executionResult.NativeErrorCode = e.NativeErrorCode;
                    executionResult.ExitCode = 2;
                }
                catch (Exception e)
                {
                    serviceManager
                        ?.GetFeature<ILogger>()
                        ?.Error("PowerShellScriptExecutionSession",
                            $"PowerShellScriptExecutionSession - ExecuteScript: Exception {e}");

                    executionResult.NativeErrorCode = e.HResult;
                    executionResult.ExitCode = 2;
                }

                // Measured after the try as well, so failed runs still report how long they took.
                executionResult.ExecutionTime = executionTime.Elapsed;

                // Error records are read after the run, including when an exception was caught,
                // and each becomes its ToString text.
                executionResult.ErrorOutput = pipeline.HadErrors
                    ? pipeline.Error.ReadToEnd().Select(error => error.ToString()).ToArray()
                    : Array.Empty<string>();

                return executionResult;
            }
        }


        /// <summary>
        /// Value types pass through, a JObject becomes a PSObject with one note property per JSON
        /// property, and a list is copied element by element into a List&lt;object&gt;. A JValue is
        /// unwrapped to its raw value, and anything else, including strings and null, is returned
        /// as is. For example, {"a":[1,"x"]} becomes a PSObject whose property a holds a list of 1
        /// and "x". JArray reaches the IList branch because JContainer implements IList; JObject
        /// does too, so its check must come first.
        /// </summary>
        private object getPowerShellValue(object value)
        {
            if (value is ValueType) return value;

            if (value is JObject jObject)
            {
                var psObject = new PSObject();

                foreach (var property in jObject.Properties())
                    psObject.Properties.Add(new PSNoteProperty(property.Name,
                        getPowerShellValue(property.Value)));

                return psObject;
            }

            if (value is IList list)
            {
                IList newList = new List<object>();

                foreach (var listValue in list) newList.Add(getPowerShellValue(listValue));

                return newList;
            }

            if (value is JValue jValue) return getPowerShellValue(jValue.Value);

            return value;
        }

        public override void Dispose()
        {
            // The base is disposed first, then the runspace, which also closes a remote connection
            // if one was opened.
            base.Dispose();

            runspace.Dispose();
        }
    }
}
