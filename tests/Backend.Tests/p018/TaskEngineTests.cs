using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Backend.Tests.p018
{
    public class TaskEngineTests
    {
        /// <summary>
        /// The task engine, which runs the scans, loads the connectors' test data of the switches, and its services still
        /// find the file features that the in-memory file system replaces (no broker runs here: it stops at the connection
        /// and misses the remote features on its way out).
        /// </summary>
        [Fact]
        public void TaskEngineLoadsTheTestDataOfItsSwitches()
        {
            var bin = Path.GetDirectoryName(typeof(TaskEngineTests).Assembly.Location);
            var switches = new[] { "ActiveDirectory", "FileSystem", "LocalAccounts", "Microsoft365" }.Select(name => $"--test{name}Data {Path.Combine(bin, "testData", $"test{name}Data.json")}");
            using var engine = Process.Start(new ProcessStartInfo("mono", Path.Combine(bin, "welvanix.core.services.taskEngine.exe") + " " + string.Join(" ", switches))
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            var error = engine.StandardError.ReadToEndAsync();
            var output = engine.StandardOutput.ReadToEnd() + error.Result;
            engine.WaitForExit();

            Assert.All(new[] { "AD", "Microsoft365", "FS", "LA" }, name => Assert.Contains($"Reading {name} test data ... done", output));
            Assert.DoesNotContain("required service welvanix.core.framework.interfaces.io.", output);
        }
    }
}
