/*
 * Decides once per process, in the static constructor, whether the process runs under unit tests
 * and whether diagnostics are on. It first looks for a JSON settings file in a vendor folder under
 * the common application data directory. If that file is missing, it builds default settings and
 * enables diagnostics from a command-line switch, an environment variable or a marker file. All
 * values are fixed the first time any member of the class is touched.
 */
namespace welvanix.core.framework
{
    using welvanix.core.framework.data.diagnostic;

    using Newtonsoft.Json;

    using System;
    using System.IO;
    using System.Linq;

    public static class Diagnostic
    {
        public const string DiagnosticConfigurationFileName = "welvanixDiagnostic.config.json";

        public const string IsUnitTestingCommandLineArgument = "--IsUnitTesting";

        private const string DiagnosticCommandLineArgument = "--diagnostic";

        public static bool UseProcesses { get; set; } = true;

        static Diagnostic()
        {
            // Each argument must equal the switch exactly, ignoring case. So "--isunittesting"
            // counts, but "--IsUnitTesting=1" does not.
            IsUnitTesting = Environment.GetCommandLineArgs().Any(cla => cla.Equals(IsUnitTestingCommandLineArgument, StringComparison.OrdinalIgnoreCase));
            if (IsUnitTesting)
            {
                Console.WriteLine("Unit testing activated! Command line: "+string.Join(" ", Environment.GetCommandLineArgs()));
            }
            // Unit-test runs use a sibling folder, so they never read or share the normal settings
            // file.
            var file = ConfigurationFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MIVAVEL Service GmbH", IsUnitTesting ? "common_UnitTest" : "common", DiagnosticConfigurationFileName);
            if (File.Exists(file))
            {
                try
                {
                    DiagnosticConfiguration = JsonConvert.DeserializeObject<DiagnosticConfigurationData>(File.ReadAllText(file));
                }
                catch (Exception)
                {
                    // Any read or JSON error falls back to default settings rather than failing
                    // the type initializer.
                    DiagnosticConfiguration = new DiagnosticConfigurationData();
                }
            }
            else
            {
                DiagnosticConfiguration = new DiagnosticConfigurationData();
                var diagnosticEnabled = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MIVAVEL Service GmbH", IsUnitTesting ? "common_UnitTest" : "common", "welvanixDiagnostic.enabled");
                // The three fallback sources are only consulted when the JSON file is absent, and
                // any one of them is enough. Each value must parse as an integer above zero: "1"
                // enables, while "0", "-1" and "yes" do not. A missing environment variable counts
                // as "0".
                DiagnosticConfiguration.Enabled = Environment.GetCommandLineArgs().Any(cla => cla.Equals(DiagnosticCommandLineArgument, StringComparison.OrdinalIgnoreCase))
                                                  || Int32.TryParse(Environment.GetEnvironmentVariable("WelvanixDiagnostic") ?? "0", out var diagnosticValue) && diagnosticValue > 0
                                                  || File.Exists(diagnosticEnabled) && Int32.TryParse(File.ReadAllText(diagnosticEnabled), out diagnosticValue) && diagnosticValue > 0;
            }
        }

        public static bool IsUnitTesting { get; set; }
        public static bool AcceptUnsignedFiles { get; set; }

        /// <summary>
        /// Reads through to the loaded settings, so changing DiagnosticConfiguration.Enabled at run
        /// time changes this value too.
        /// </summary>
        public static bool IsDiagnosticEnabled => DiagnosticConfiguration.Enabled;
        public static DiagnosticConfigurationData DiagnosticConfiguration { get; }

        /// <summary>
        /// The settings file read above, which the Diagnostics unit of the configuration tool writes.
        /// </summary>
        public static string ConfigurationFile { get; }
    }
}
