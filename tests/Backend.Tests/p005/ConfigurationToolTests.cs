/*
 * Drives the configuration console tool as a separate mono process, one unit per run, and checks
 * its exit codes, its printed output and the files it leaves in a per-test data folder. Each test
 * instance gets a fresh temporary folder, handed to the tool as XDG_DATA_HOME, and an RPC settings
 * file beside the executables that the constructor writes and Dispose deletes. run starts the tool
 * and collects its output, while startBroker and stop bracket a broker process that is polled on
 * TCP port 23456 until it accepts connections. brokerWritesItsRunLevelLog runs a broker to its end
 * to show whether settings saved by the tool took effect.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using welvanix.core.configuration.services;
using welvanix.core.framework;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.licenses;
using welvanix.core.framework.services.security.systemFingerPrint;
using Backend.Tests.p009;
using Xunit;

namespace Backend.Tests.p005
{
    /// <summary>
    /// Runs the console tool as its README says (mono bin/welvanix.core.configuration.main.exe), with the IIS and dism
    /// stand-ins keeping their state in a folder of the test. No storage or base-configuration service runs (the License
    /// test serves the licence storage itself over the broker), and RPC calls give up within seconds.
    /// </summary>
    public class ConfigurationToolTests : IDisposable
    {
        /// <summary>
        /// Goes up three levels from the test assembly's base directory to the bin folder, where
        /// both the tool and the broker executables are started from.
        /// </summary>
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin"));
        /// <summary>
        /// Written beside the tool's executable, so the RPC timings below apply to every tool run
        /// in a test.
        /// </summary>
        private static readonly string RpcConfiguration = Path.Combine(Bin, "welvanix.core.configuration.main.p005.config.json");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; it is the
        /// tool's XDG_DATA_HOME and also holds the licence files the License test writes.
        /// </summary>
        private readonly string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "p005-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// A 1 s retry and a 3 s keep-alive make RPC calls to services that are not running give up
        /// quickly, so a tool run ends within seconds.
        /// </summary>
        public ConfigurationToolTests() => File.WriteAllText(RpcConfiguration, "{ \"rpc\": { \"retrySeconds\": 1, \"keepAliveSeconds\": 3 } }");

        public void Dispose()
        {
            // Removes the settings file, including the netMQ variant that the License test writes;
            // the recursive delete clears everything the tool wrote into the data folder.
            File.Delete(RpcConfiguration);
            Directory.Delete(data, true);
        }

        /// <summary>
        /// Runs the tool to its end, or, when a text is given, until that text is written (then it is stopped, as it
        /// would keep prompting).
        /// </summary>
        private (int ExitCode, string Output) run(string untilOutput, params string[] arguments)
        {
            // Each argument is wrapped in double quotes, so an empty value such as --iis.port ""
            // still reaches the tool as its own argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "welvanix.core.configuration.main.exe") + "\" " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                // Standard input is redirected and never written, so a tool that prompts waits
                // instead of reading the runner's console; such runs need untilOutput so they can
                // be ended.
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            // Points the tool's per-user data location at the test folder, where the tests later
            // read dism/features.txt and Microsoft.Web.Administration/applicationHost.json.
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            var output = new StringBuilder();
            var seen = new ManualResetEventSlim();
            using var process = Process.Start(start);
            // The handler runs on a pool thread for each line, hence the lock; at end of stream
            // e.Data is null, which AppendLine writes as an empty line and the null-conditional
            // check skips.
            process.OutputDataReceived += (_, e) =>
            {
                lock (output) output.AppendLine(e.Data);
                if (untilOutput != null && e.Data?.Contains(untilOutput) == true) seen.Set();
            };
            process.BeginOutputReadLine();
            string text() { lock (output) return output.ToString(); }
            // Waits up to two minutes for the awaited text, failing with the output gathered so
            // far, then kills the tool because it would keep prompting.
            if (untilOutput != null)
            {
                Assert.True(seen.Wait(TimeSpan.FromMinutes(2)), text());
                process.Kill();
            }
            // The five-minute limit fails the test with the output as its message; the
            // parameterless WaitForExit that follows also waits until the redirected output has
            // been read to its end.
            Assert.True(process.WaitForExit(300000), text());
            process.WaitForExit();
            // A killed process has no meaningful exit code, so 0 is returned for untilOutput runs,
            // and callers check only Output.
            lock (output) return (untilOutput != null ? 0 : process.ExitCode, output.ToString());
        }

        /// <summary>Starts the broker as the README says and returns once it listens.</summary>
        private static Process startBroker(string arguments = "")
        {
            // The broker's output is read asynchronously and thrown away, so a full pipe buffer
            // cannot block it.
            var broker = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "welvanix.core.services.netMQBroker.exe") + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            });
            broker.BeginOutputReadLine();
            var stopwatch = Stopwatch.StartNew();
            // Tries a connection every 200 ms for up to 60 s; the first one that succeeds is
            // closed at once by the using, and the broker is returned.
            while (stopwatch.Elapsed.TotalSeconds < 60)
            {
                try { using (new TcpClient("127.0.0.1", 23456)) return broker; } catch (SocketException) { Thread.Sleep(200); }
            }
            // Kills the broker so that no process is left behind when it never starts listening.
            broker.Kill();
            throw new TimeoutException("broker");
        }

        /// <summary>
        /// An empty line on the broker's standard input asks it to end; the method asserts that it
        /// exits within 60 s, then releases the handle.
        /// </summary>
        private static void stop(Process broker)
        {
            broker.StandardInput.WriteLine();
            Assert.True(broker.WaitForExit(60000));
            broker.Dispose();
        }

        /// <summary>
        /// Runs the broker without --diagnostic to its end and tells whether it wrote its run-level log. Tool and broker
        /// run in unit-test mode, so they share the common_UnitTest folder, not the settings of programs on this machine.
        /// </summary>
        private static bool brokerWritesItsRunLevelLog()
        {
            // The id is read before stop disposes the process, because log files are matched by
            // the pattern *.<pid>.log.
            var broker = startBroker("--IsUnitTesting");
            var pid = broker.Id;
            stop(broker);
            // The unit-test subfolder of the machine's common application data folder, which is
            // shared by the tool and the broker when both run with --IsUnitTesting.
            var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MIVAVEL Service GmbH", "common_UnitTest", "diagnosticLog");
            // A missing log folder counts as no log written.
            var written = Directory.Exists(logs) ? Directory.GetFiles(logs, $"*.{pid}.log") : new string[0];
            var runLevels = written.Any(log => File.ReadAllText(log).Contains("Entering run level 'Run'"));
            // Deletes the matched logs so that a later call sees only the files of the broker run
            // it started itself.
            Array.ForEach(written, File.Delete);
            return runLevels;
        }

        [Fact]
        public void DiagnosticsWritesItsSettingsAndReadsThemBack()
        {
            // Enables diagnostics and sets the maximum value length to 256; the tool prints the
            // label and the value on separate lines, and a broker started afterwards must then
            // write its run-level log.
            var result = run(null, "--units", "Diagnostics", "--exitOnError", "--diagnostics.enabled", "true", "--diagnostics.methodTracing.maxValueLength", "256", "--IsUnitTesting");
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("max value length:" + Environment.NewLine + "256", result.Output);
            Assert.True(brokerWritesItsRunLevelLog());

            // Disabling diagnostics again must stop the broker's run-level log, which shows that
            // the broker reads what the tool saved rather than a fixed default.
            Assert.Equal(0, run(null, "--units", "Diagnostics", "--exitOnError", "--diagnostics.enabled", "false", "--diagnostics.methodTracing.maxValueLength", "512", "--IsUnitTesting").ExitCode);
            Assert.False(brokerWritesItsRunLevelLog());
        }

        [Fact]
        public void DiagnosticsRefusesAnInvalidPattern()
        {
            // An unbalanced "(" has to be refused as a class-name pattern; with --exitOnError the
            // tool ends with 1.
            Assert.Equal(1, run(null, "--units", "Diagnostics", "--exitOnError", "--diagnostics.methodTracing.pattern.className", "(").ExitCode);
        }

        [Fact]
        public void WindowsFeaturesReportsMissingFeaturesAndEnablesThemThroughDism()
        {
            // Without --dism.install the missing features are only reported, and the run exits
            // with 1.
            Assert.Equal(1, run(null, "--units", "WindowsFeatures", "--exitOnError").ExitCode);

            var result = run(null, "--units", "WindowsFeatures", "--exitOnError", "--dism.install", "true");
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("IIS-WebServerRole", result.Output);
            // The features file holds one name|state line per feature; after this run the
            // web-server role must be marked Enabled.
            Assert.Contains("IIS-WebServerRole|Enabled", File.ReadAllLines(Path.Combine(data, "dism", "features.txt")));
        }

        [Fact]
        public void IisConfigurationCreatesPoolAndSiteThatASecondRunFindsConfigured()
        {
            // Installs with an automatic certificate on port 8443; the pool name and the *:8443:
            // binding then appear in the JSON store kept in the data folder.
            Assert.Equal(0, run(null, "--units", "IIS-Configuration", "--exitOnError", "--iis.install", "true", "--iis.certificate", "auto", "--iis.port", "8443").ExitCode);
            var applicationHost = File.ReadAllText(Path.Combine(data, "Microsoft.Web.Administration", "applicationHost.json"));
            Assert.Contains("CARO AppPool", applicationHost);
            Assert.Contains("*:8443:", applicationHost);

            // With no install options, the second run reads the existing configuration back and
            // prints the stored port.
            var second = run(null, "--units", "IIS-Configuration", "--exitOnError");
            Assert.Equal(0, second.ExitCode);
            Assert.Contains("IIS Binding Port:" + Environment.NewLine + "8443", second.Output);
        }

        [Fact]
        public void IisConfigurationRefusesAnEmptyPortOrOneOutOfRangeWithItsMessage()
        {
            // Without --exitOnError the tool prompts again after the refusal of 70000, so the run
            // waits for the message and kills the tool.
            Assert.Contains("Not valid port", run("Not valid port", "--units", "IIS-Configuration", "--iis.port", "70000").Output);
            // Port 0 and an empty port are refused as well, ending with exit code 1 because
            // --exitOnError is set.
            Assert.Equal(1, run(null, "--units", "IIS-Configuration", "--exitOnError", "--iis.certificate", "auto", "--iis.port", "0").ExitCode);
            Assert.Equal(1, run(null, "--units", "IIS-Configuration", "--exitOnError", "--iis.certificate", "auto", "--iis.port", "").ExitCode);
        }

        [Fact]
        public void UserManagementCreatesTheLocalGroupAndReportsTheMissingStorage()
        {
            try
            {
                // Exit code 2 goes with the storage service that is not running; the local group
                // must still be created, with the current user in the member list that getent
                // prints.
                Assert.Equal(2, run(null, "--units", "User-Management", "--exitOnError", "--userManagement.adminGroupName", "caro-p005").ExitCode);
                Assert.Contains(Environment.UserName, Process.Start(new ProcessStartInfo("getent", "group caro-p005") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd());
            }
            finally
            {
                // Deletes the group even when an assertion failed; Process.Start may return null,
                // hence the null-conditional wait.
                Process.Start("groupdel", "caro-p005")?.WaitForExit();
            }
        }

        [Fact]
        public void MsSqlRefusesAnEmptyPasswordAndReportsTheMissingBaseConfiguration()
        {
            // With no password the run ends with 1; with one it gets as far as the base
            // configuration that is not running and ends with 7.
            Assert.Equal(1, run(null, "--units", "MS-SQL", "--exitOnError").ExitCode);
            Assert.Equal(7, run(null, "--units", "MS-SQL", "--exitOnError", "--dataBase.userPassword", "secret").ExitCode);
        }

        [Fact]
        public void LicenseRefusesAFileThatIsNoLicenceAndReportsTheProductUnlicensed()
        {
            var licenseFile = Path.Combine(data, "caro.lic");
            // Valid JSON that the licence service must refuse as a licence.
            File.WriteAllText(licenseFile, "{ \"Info\": { \"ProductEdition\": 1 } }");
            var broker = startBroker();
            var license = new LicenseConfigurationService();
            // Runs the licence storage and configuration services in the test process on the netMQ
            // bus, so the tool can reach this storage through the broker.
            var serviceManager = FolderApplicationPath.Run(data, "{ \"messageBusType\": \"netMQ\" }", FrameworkServiceClusters.CommunicationServices, new IFeature[]
            {
                new SystemFingerPrintService(), new LicenseStorageService(), new ConfigurationManagerService(), license
            });
            try
            {
                // The validator returns a message, not null, for a path with no file behind it.
                Assert.NotNull(license.Parameters[LicenseConfigurationService.LicenseFileParameterName].Validator(Path.Combine(data, "none.lic"), null));

                // A non-null SaveResultTag entry holds the language-string key of the refusal; the
                // current configuration then reports the product as not licensed.
                var saved = license.TestAndSaveConfiguration(new() { { LicenseConfigurationService.LicenseFileParameterName, licenseFile } }, null);
                Assert.NotNull(saved[LicenseConfigurationService.SaveResultTag]);
                Assert.Equal("Not licensed", license.TestCurrentConfiguration(null)[LicenseConfigurationService.LicenseFileParameterName].Parameters[0]);

                // The tool, reaching this storage over the broker, prints the refusal as the unit's result.
                var refusal = "  License:" + Environment.NewLine + "  " + serviceManager.GetFeature<ILanguageStrings>().GetLanguageString(saved[LicenseConfigurationService.SaveResultTag], CultureInfo.CurrentUICulture);
                // Switches the tool to the netMQ bus for this test only; Dispose deletes the file.
                File.WriteAllText(RpcConfiguration, "{ \"messageBusType\": \"netMQ\", \"rpc\": { \"retrySeconds\": 1, \"keepAliveSeconds\": 3 } }");
                var exited = run(null, "--units", "License", "--exitOnError", "--license.FilePath", licenseFile);
                Assert.Equal(1, exited.ExitCode);
                Assert.Contains(refusal, exited.Output);
                // Without --exitOnError the tool prints the refusal, then a --- separator, then
                // prompts for the path again, where the run stops it.
                Assert.Contains(refusal + Environment.NewLine + "  ---", run("Path to the license file", "--units", "License", "--license.FilePath", licenseFile).Output);
            }
            finally
            {
                // Services are ended before the broker they communicate through.
                serviceManager.RunServices(welvanix.core.framework.constants.services.RunLevel.Terminate);
                stop(broker);
            }
        }
    }
}
