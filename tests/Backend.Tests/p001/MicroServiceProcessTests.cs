/*
 * Starts the microservice executables found beside the test assembly as child processes. Each
 * parent is a ServiceManager run on a temporary folder with a JSON list of those executables. The
 * tests find the children in the Linux /proc table by their full path. The first test checks that
 * the broker child keeps running and ends after its parent's Deactivate run level. The second runs
 * a netMQ server that offers a recording configuration storage as an RPC feature, then waits for a
 * task agent child to call it through the broker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Backend.Tests.p009;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.services;
using welvanix.core.framework.services.program;
using Xunit;

namespace Backend.Tests.p001
{
    /// <summary>
    /// The microservice exes beside the tests, started as child processes by the server's controller service.
    /// </summary>
    public class MicroServiceProcessTests : IDisposable
    {
        /// <summary>
        /// Answers every read with the caller's default and drops every write. It sets Asked only
        /// when child names are requested, which is the request the second test waits for.
        /// </summary>
        private sealed class RecordingConfigurationStorage : Service, IConfigurationStorage
        {
            /// <summary>
            /// Once set, the event stays set, so a WaitOne that starts after the remote call has
            /// arrived still returns true.
            /// </summary>
            public readonly ManualResetEvent Asked = new ManualResetEvent(false);
            public string[] GetValuePathChildrenNames(int scopeId, int categoryId, int ownerId, string name) { Asked.Set(); return new string[0]; }
            public object GetValue(int scopeId, int categoryId, int ownerId, string name, object defaultValue) => defaultValue;
            public object[] GetValues(int scopeId, int categoryId, int ownerId, string name, object[] defaultValue) => defaultValue;
            public void SetValue(int scopeId, int categoryId, int ownerId, string name, object value) { }
            public void SetValues(int scopeId, int categoryId, int ownerId, string name, object[] values) { }
        }

        /// <summary>
        /// The executables are expected in this folder, and the full paths built from it are
        /// matched exactly against process command lines.
        /// </summary>
        private static readonly string bin = Path.GetDirectoryName(typeof(MicroServiceProcessTests).Assembly.Location);
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder, and
        /// Dispose removes it with everything in it.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ms-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// The ServiceManager runs in a subfolder named after the first executable. For example,
        /// startChildren("x.exe") uses folder/x.exe with
        /// {"microServices":[{"ProcessFileName":"&lt;bin&gt;/x.exe","InstanceCount":1}]}.
        /// </summary>
        private ServiceManager startChildren(params string[] exes) =>
            FolderApplicationPath.Run(Directory.CreateDirectory(Path.Combine(folder, exes[0])).FullName,
                "{\"microServices\":[" + string.Join(",", exes.Select(exe => $"{{\"ProcessFileName\":\"{Path.Combine(bin, exe)}\",\"InstanceCount\":1}}")) + "]}",
                [new ProcessMainServiceMicroServiceConfigurationService(), new ProcessMicroServiceControllerService()]);

        /// <summary>
        /// Numeric /proc entries are process ids, and other entries map to 0 and are dropped.
        /// Command-line arguments are NUL-separated, so a process matches when one of its arguments
        /// equals the executable's full path.
        /// </summary>
        private static int[] running(string exe) =>
            Directory.GetDirectories("/proc").Select(path => int.TryParse(Path.GetFileName(path), out var pid) ? pid : 0)
                .Where(pid => pid > 0 && (File.Exists($"/proc/{pid}/cmdline") ? File.ReadAllText($"/proc/{pid}/cmdline") : "").Split('\0').Contains(Path.Combine(bin, exe))).ToArray();

        private static bool waitFor(Func<bool> condition, int seconds)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 200 ms. The final call makes the result reflect the state at the
            // deadline, not just whether the loop ran out of time.
            while (!condition() && stopwatch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(200);
            return condition();
        }

        private static bool brokerListens()
        {
            // Only a refused or failed connection counts as not listening. A successful connection
            // is closed at once.
            try { using (new TcpClient("127.0.0.1", 23456)) return true; } catch (SocketException) { return false; }
        }

        [Fact]
        public void ChildRunsUntilItsParentStopsIt()
        {
            var parent = startChildren("welvanix.core.services.netMQBroker.exe");

            Assert.True(waitFor(brokerListens, 30));
            // Single also fails when a leftover broker from another run is still alive.
            var child = running("welvanix.core.services.netMQBroker.exe").Single();
            Thread.Sleep(2000);
            // The same process id two seconds later shows the child neither exited nor was
            // restarted.
            Assert.Contains(child, running("welvanix.core.services.netMQBroker.exe"));

            // Deactivate asks the children to stop (the parent kills leftovers only later, on Exit).
            parent.RunServices(RunLevel.Deactivate);
            // The child has to be gone within 10 seconds of Deactivate, before Terminate is run.
            Assert.True(waitFor(() => !running("welvanix.core.services.netMQBroker.exe").Contains(child), 10));
            parent.RunServices(RunLevel.Terminate);
        }

        [Fact]
        public void MicroServiceCallsAFeatureOfAnotherProcessOverTheBroker()
        {
            var broker = startChildren("welvanix.core.services.netMQBroker.exe");
            Assert.True(waitFor(brokerListens, 30));
            var storage = new RecordingConfigurationStorage();
            var communication = FrameworkServiceClusters.CommunicationServices;
            communication.GetService<IRpcFeatureRegistration>().RegisterRpcFeature("welvanix.services.storage.configuration", () => storage, true, false);
            // The server runs in the temporary folder itself. The task agent's folder below is a
            // subfolder of it.
            var server = FolderApplicationPath.Run(folder, "{\"messageBusType\":\"netMQ\"}", communication, [storage]);

            // The task agent waits at start for the configuration storage and asks it over RPC.
            var taskAgent = startChildren("welvanix.core.services.taskAgent.exe");
            Assert.True(storage.Asked.WaitOne(60000));

            taskAgent.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
            broker.RunServices(RunLevel.Terminate);
            // This checks that terminating the broker's parent also ends the broker process, since
            // no matching process may remain.
            Assert.True(waitFor(() => running("welvanix.core.services.netMQBroker.exe").Length == 0, 30));
        }
    }
}
