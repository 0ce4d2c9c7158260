// Stand-in for dism.exe (Windows "Deployment Image Servicing and Management", Windows only): lists and enables the
// optional features of this machine (/Online /Get-Features /Format:Table, /Online /Enable-Feature /FeatureName:...).
// The feature states are kept in a file under the user's local application data; every feature starts disabled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dism
{
    public static class Program
    {
        /// <summary>
        /// Only these 17 features are known in this stub, whereas dism lists every optional feature
        /// of the running Windows.
        /// </summary>
        private static readonly string[] Features =
        {
            "IIS-WebServerRole", "IIS-WebServer", "IIS-CommonHttpFeatures", "IIS-StaticContent", "IIS-DefaultDocument",
            "IIS-ApplicationDevelopment", "IIS-NetFxExtensibility45", "IIS-ASPNET45", "IIS-ISAPIExtensions", "IIS-ISAPIFilter",
            "IIS-Security", "IIS-RequestFiltering", "IIS-WindowsAuthentication", "IIS-WebServerManagementTools",
            "IIS-ManagementConsole", "NetFx4-AdvSrvs", "NetFx4Extended-ASPNET45"
        };

        private static string StatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dism", "features.txt");

        /// <summary>
        /// Unlike dism, which refuses to run without administrator rights, this stub checks for no
        /// elevation.
        /// </summary>
        public static int Main(string[] args)
        {
            Console.WriteLine("Deployment Image Servicing and Management tool");
            Console.WriteLine();
            var states = Features.ToDictionary(name => name, name => "Disabled");
            if (File.Exists(StatePath))
            {
                foreach (var line in File.ReadAllLines(StatePath).Select(l => l.Split('|')).Where(p => p.Length == 2 && states.ContainsKey(p[0])))
                    states[line[0]] = line[1];
            }

            if (has(args, "/Get-Features"))
            {
                Console.WriteLine("------------------------------------------- | --------");
                Console.WriteLine("Feature Name                                | State");
                Console.WriteLine("------------------------------------------- | --------");
                foreach (var feature in states)
                    Console.WriteLine(feature.Key.PadRight(43) + " | " + feature.Value);
            }
            else if (has(args, "/Enable-Feature"))
            {
                var names = args.Where(a => a.StartsWith("/FeatureName:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(13)).ToArray();
                var unknown = names.FirstOrDefault(name => !states.ContainsKey(name));
                if (names.Length == 0 || unknown != null)
                {
                    Console.WriteLine("Error: 0x800f080c" + Environment.NewLine + "Feature name " + unknown + " is unknown.");
                    return unchecked((int)0x800f080c);
                }
                Console.WriteLine("Enabling feature(s)");
                foreach (var name in names)
                    states[name] = "Enabled";
                // Enabling here only rewrites a per-user file, while dism changes the running
                // Windows itself.
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                File.WriteAllLines(StatePath, states.Select(s => s.Key + "|" + s.Value));
            }
            else
            {
                Console.WriteLine("Error: 87" + Environment.NewLine + "The option is unknown.");
                return 87;
            }

            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        private static bool has(IEnumerable<string> args, string option) => args.Any(a => string.Equals(a, option, StringComparison.OrdinalIgnoreCase));
    }
}
