using System.Collections.Generic;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.services;
using welvanix.core.framework.services.environment;
using welvanix.core.framework.services.scripting;
using Xunit;

namespace Backend.Tests.p009
{
    /// <summary>
    /// A session of the PowerShell script engine on this machine runs its scripts in pwsh (the file PWSH names, else pwsh on PATH) with the
    /// execution's variables; it keeps what a script writes as the result and what fails as the error output.
    /// </summary>
    public class PowerShellScriptEngineTests
    {
        [Fact]
        public void AScriptRunsWithItsVariablesAndAFailingOneLeavesItsErrors()
        {
            var engine = new PowerShellScriptEngineService();
            var serviceManager = new ServiceManager(new EnvironmentService(false), new CurrentTimeService(), engine);
            using var session = engine.CreateSession(serviceManager, null, null, null);
            var execution = new ScriptExecutionData { ScriptId = "hello", ScriptExecutionEnvironment = new Dictionary<string, object> { ["name"] = "world" } };

            var result = session.ExecuteScript(new ScriptData { Id = "hello", Type = 1, ScriptText = "\"hello \" + $name" }, execution);
            Assert.Equal(0, result.ExitCode);
            Assert.Equal("\"hello world\"", result.Result);
            Assert.Empty(result.ErrorOutput);

            result = session.ExecuteScript(new ScriptData { Id = "hello", Type = 1, ScriptText = "Write-Error \"no $name\"; throw 'stopped'" }, execution);
            Assert.Equal(2, result.ExitCode);
            Assert.Equal(new[] { "no world", "stopped" }, result.ErrorOutput);

            // `exit` ends the script, not the engine: what was written before it comes back.
            result = session.ExecuteScript(new ScriptData { Id = "hello", Type = 1, ScriptText = "\"bye \" + $name; Write-Error \"no $name\"; exit 3; 'after'" }, execution);
            Assert.Equal((2, "\"bye world\""), (result.ExitCode, result.Result));
            Assert.Equal(new[] { "no world" }, result.ErrorOutput);
        }
    }
}
