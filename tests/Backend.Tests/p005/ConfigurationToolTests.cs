using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using welvanix.core.configuration.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.licenses;
using welvanix.core.framework.services.security.systemFingerPrint;
using Backend.Tests.p009;
using Xunit;

namespace Backend.Tests.p005
{
    /// <summary>
    /// Runs the console tool as its README says (mono bin/welvanix.core.configuration.main.exe), with the IIS and dism
    /// stand-ins keeping their state in a folder of the test. No storage or base-configuration service runs, and RPC
    /// calls give up within seconds.
    /// </summary>
    public class ConfigurationToolTests : IDisposable
    {
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin"));
        private static readonly string RpcConfiguration = Path.Combine(Bin, "welvanix.core.configuration.main.p005.config.json");
        private readonly string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "p005-" + Guid.NewGuid().ToString("N"))).FullName;

        public ConfigurationToolTests() => File.WriteAllText(RpcConfiguration, "{ \"rpc\": { \"retrySeconds\": 1, \"keepAliveSeconds\": 3 } }");

        public void Dispose()
        {
            File.Delete(RpcConfiguration);
            Directory.Delete(data, true);
        }

        /// <summary>
        /// Runs the tool to its end, or, when a text is given, until that text is written (then it is stopped, as it
        /// would keep prompting).
        /// </summary>
        private (int ExitCode, string Output) run(string untilOutput, params string[] arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "welvanix.core.configuration.main.exe") + "\" " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            var output = new StringBuilder();
            var seen = new ManualResetEventSlim();
            using var process = Process.Start(start);
            process.OutputDataReceived += (_, e) =>
            {
                lock (output) output.AppendLine(e.Data);
                if (untilOutput != null && e.Data?.Contains(untilOutput) == true) seen.Set();
            };
            process.BeginOutputReadLine();
            string text() { lock (output) return output.ToString(); }
            if (untilOutput != null)
            {
                Assert.True(seen.Wait(TimeSpan.FromMinutes(2)), text());
                process.Kill();
            }
            Assert.True(process.WaitForExit(300000), text());
            process.WaitForExit();
            lock (output) return (untilOutput != null ? 0 : process.ExitCode, output.ToString());
        }

        [Fact]
        public void DiagnosticsWritesItsSettingsAndReadsThemBack()
        {
            var result = run(null, "--units", "Diagnostics", "--exitOnError", "--diagnostics.methodTracing.maxValueLength", "256");
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("max value length:" + Environment.NewLine + "256", result.Output);

            Assert.Equal(0, run(null, "--units", "Diagnostics", "--exitOnError", "--diagnostics.methodTracing.maxValueLength", "512").ExitCode);
        }

        [Fact]
        public void DiagnosticsRefusesAnInvalidPattern()
        {
            Assert.Equal(1, run(null, "--units", "Diagnostics", "--exitOnError", "--diagnostics.methodTracing.pattern.className", "(").ExitCode);
        }

        [Fact]
        public void WindowsFeaturesReportsMissingFeaturesAndEnablesThemThroughDism()
        {
            Assert.Equal(1, run(null, "--units", "WindowsFeatures", "--exitOnError").ExitCode);

            var result = run(null, "--units", "WindowsFeatures", "--exitOnError", "--dism.install", "true");
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("IIS-WebServerRole", result.Output);
            Assert.Contains("IIS-WebServerRole|Enabled", File.ReadAllLines(Path.Combine(data, "dism", "features.txt")));
        }

        [Fact]
        public void IisConfigurationCreatesPoolAndSiteThatASecondRunFindsConfigured()
        {
            Assert.Equal(0, run(null, "--units", "IIS-Configuration", "--exitOnError", "--iis.install", "true", "--iis.certificate", "auto", "--iis.port", "8443").ExitCode);
            var applicationHost = File.ReadAllText(Path.Combine(data, "Microsoft.Web.Administration", "applicationHost.json"));
            Assert.Contains("CARO AppPool", applicationHost);
            Assert.Contains("*:8443:", applicationHost);

            var second = run(null, "--units", "IIS-Configuration", "--exitOnError");
            Assert.Equal(0, second.ExitCode);
            Assert.Contains("IIS Binding Port:" + Environment.NewLine + "8443", second.Output);
        }

        [Fact]
        public void IisConfigurationRefusesAnEmptyPortOrOneOutOfRangeWithItsMessage()
        {
            Assert.Contains("Not valid port", run("Not valid port", "--units", "IIS-Configuration", "--iis.port", "70000").Output);
            Assert.Equal(1, run(null, "--units", "IIS-Configuration", "--exitOnError", "--iis.certificate", "auto", "--iis.port", "0").ExitCode);
            Assert.Equal(1, run(null, "--units", "IIS-Configuration", "--exitOnError", "--iis.certificate", "auto", "--iis.port", "").ExitCode);
        }

        [Fact]
        public void UserManagementCreatesTheLocalGroupAndReportsTheMissingStorage()
        {
            try
            {
                Assert.Equal(2, run(null, "--units", "User-Management", "--exitOnError", "--userManagement.adminGroupName", "caro-p005").ExitCode);
                Assert.Contains(Environment.UserName, Process.Start(new ProcessStartInfo("getent", "group caro-p005") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd());
            }
            finally
            {
                Process.Start("groupdel", "caro-p005")?.WaitForExit();
            }
        }

        [Fact]
        public void MsSqlRefusesAnEmptyPasswordAndReportsTheMissingBaseConfiguration()
        {
            Assert.Equal(1, run(null, "--units", "MS-SQL", "--exitOnError").ExitCode);
            Assert.Equal(7, run(null, "--units", "MS-SQL", "--exitOnError", "--dataBase.userPassword", "secret").ExitCode);
        }

        private sealed class LocalRpcFeatureRegistration : Service, IRpcFeatureRegistration
        {
            public IRpcFeatureRegistration RegisterRpcFeature(string serviceName, Func<object> rpcServiceFactory, bool isLocalSingleton, bool isGlobalSingleton) => this;
        }

        [Fact]
        public void LicenseRefusesAFileThatIsNoLicenceAndReportsTheProductUnlicensed()
        {
            var licenseFile = Path.Combine(data, "caro.lic");
            File.WriteAllText(licenseFile, "{ \"Info\": { \"ProductEdition\": 1 } }");
            var license = new LicenseConfigurationService();
            var serviceManager = FolderApplicationPath.Run(data, "{}", new IFeature[]
            {
                new LocalRpcFeatureRegistration(), new SystemFingerPrintService(), new LicenseStorageService(), new ConfigurationManagerService(), license
            });
            try
            {
                Assert.NotNull(license.Parameters[LicenseConfigurationService.LicenseFileParameterName].Validator(Path.Combine(data, "none.lic"), null));

                var saved = license.TestAndSaveConfiguration(new() { { LicenseConfigurationService.LicenseFileParameterName, licenseFile } }, null);
                Assert.NotNull(saved[LicenseConfigurationService.SaveResultTag]);
                Assert.Equal("Not licensed", license.TestCurrentConfiguration(null)[LicenseConfigurationService.LicenseFileParameterName].Parameters[0]);
            }
            finally
            {
                serviceManager.RunServices(welvanix.core.framework.constants.services.RunLevel.Terminate);
            }
        }
    }
}
