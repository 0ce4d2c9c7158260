/*
 * Checks, and on request enables, the Windows features a web server setup needs, by running
 * dism.exe. Every dism run first empties the shared allFeatureStates cache, then fills it from the
 * tool's table output, which dismOutputReceived parses line by line. Loading the configuration
 * runs a fresh query, while the summary and test methods only read the cache. The single boolean
 * parameter records whether all required features are enabled or pending enable. Saving with it
 * set to true runs a dism enable when any feature is missing, queries again, and then tests the
 * cached result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

using welvanix.core.configuration.constants;
using welvanix.core.configuration.data;
using welvanix.core.configuration.interfaces;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;

namespace welvanix.core.configuration.services
{
    public sealed class WindowsFeaturesService : UnitConfigurationService, IWindowsFeatures
    {
        public const string UnitName = "WindowsFeatures";
        /// <summary>
        /// Key of the unit's only parameter. Every configuration dictionary this class builds or
        /// reads uses it.
        /// </summary>
        public const string InstallParameterName = "dism.install";

        /// <summary>
        /// /English keeps the state words parseable against WindowsFeatureState. /Format:Table
        /// gives "name | state" rows, which the output handler splits on the pipe.
        /// </summary>
        private const string DismCheckFeaturesArgs = "/Online /Get-Features /English /Format:Table";
        /// <summary>
        /// /All also enables the parent features, and /NoRestart stops dism from rebooting.
        /// EnableFeatures appends one /FeatureName switch per valid name.
        /// </summary>
        private const string DismEnableFeaturesArgs = "/Online /Enable-Feature /All /NoRestart /English";

        /// <summary>
        /// Every check, summary and install uses this set. A name that dism does not report maps to
        /// Unknown.
        /// </summary>
        public static readonly HashSet<string> RequiredFeatures = new HashSet<string>
        {
            "IIS-ASPNET45",
            "IIS-DefaultDocument",
            "IIS-ISAPIExtensions",
            "IIS-ISAPIFilter",
            "IIS-ManagementConsole",
            "IIS-NetFxExtensibility45",
            "IIS-RequestFiltering",
            "IIS-StaticContent",
            "IIS-WebServer",
            "IIS-WebServerRole",
            "IIS-WindowsAuthentication",
            "NetFx4Extended-ASPNET45"
        };

        /// <summary>
        /// Feature states from the last dism run, keyed case-sensitively by name. startDismTool
        /// clears the cache and the output handler fills it. The public methods lock on this
        /// dictionary around each run and each read.
        /// </summary>
        private readonly Dictionary<string, WindowsFeatureState> allFeatureStates = new Dictionary<string, WindowsFeatureState>(StringComparer.Ordinal);

        public WindowsFeaturesService()
        {
            // ConvertFromString accepts "1", "y", and "true" or "yes" in any case. Anything else,
            // including "Y" or "on", becomes false. ConvertToString writes "True" or "False",
            // which converts back correctly. The validator accepts every value.
            Parameters = new Dictionary<string, ConfigurationParameterData>
            {
                {InstallParameterName, new ConfigurationParameterData
                {
                    Name = InstallParameterName,
                    Label = 500.ToLanguageString(),
                    Description = 501.ToLanguageString(),
                    HideInputValue = false,
                    DataType = typeof(bool),
                    Validator = (value, configuration) => null,
                    ConvertFromString = value => value == "1" || value == "y" || string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase) || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase),
                    ConvertToString = value => value.ToString()
                }}
            };
        }

        /// <summary>
        /// Fixed at 10 and sealed.
        /// </summary>
        public sealed override int Order => 10;
        public sealed override string Name => UnitName;
        public sealed override Dictionary<string, ConfigurationParameterData> Parameters { get; }

        /// <summary>
        /// The default is not to install, so a fresh configuration never starts a dism enable.
        /// </summary>
        public sealed override Dictionary<string, object> CreateDefaultConfiguration()
        {
            return new Dictionary<string, object>
            {
                {InstallParameterName, false}
            };
        }

        public sealed override Dictionary<string, object> LoadCurrentConfiguration()
        {
            // This runs a fresh dism query, so it also refreshes the cache for later cached reads.
            // Pending enable counts as installed. If dism fails to start, the cache is empty,
            // every feature reads as Unknown, and the result is false.
            var installed = GetFeatureStates(WindowsFeaturesService.RequiredFeatures).Values.All(v => v == WindowsFeatureState.Enabled || v == WindowsFeatureState.EnablePending);

            return new Dictionary<string, object>
            {
                {InstallParameterName, installed}
            };
        }

        public sealed override SummaryData[] GetSummary(Dictionary<string, object> configuration)
        {
            var validationSummary = new List<SummaryData>();

            // This reads the cache only, so it shows the last query. It shows every feature as
            // Unknown if no query has run or dism failed.
            var currentFeatures = GetFeatureStates(WindowsFeaturesService.RequiredFeatures, true);

            // Rows are added only for non-empty groups, in this order: enabled, enable pending,
            // disabled (including disable pending), unknown. For example, ten enabled features and
            // two pending ones give two rows.
            var installedFeatures = currentFeatures.Where(kvp => kvp.Value == WindowsFeatureState.Enabled).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            if (installedFeatures.Count > 0)
            {
                validationSummary.Add(new SummaryData
                {
                    Name = 504.ToLanguageString(),
                    Value = string.Join(", ", installedFeatures.Keys).ToLanguageString()
                });
            }

            var installPendingFeatures = currentFeatures.Where(kvp => kvp.Value == WindowsFeatureState.EnablePending).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            if (installPendingFeatures.Count > 0)
            {
                validationSummary.Add(new SummaryData
                {
                    Name = 505.ToLanguageString(),
                    Value = string.Join(", ", installPendingFeatures.Keys).ToLanguageString()
                });
            }

            var disabledFeatures = currentFeatures.Where(kvp => kvp.Value == WindowsFeatureState.Disabled || kvp.Value == WindowsFeatureState.DisablePending).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            if (disabledFeatures.Count > 0)
            {
                validationSummary.Add(new SummaryData
                {
                    Name = 506.ToLanguageString(),
                    Value = string.Join(", ", disabledFeatures.Keys).ToLanguageString()
                });
            }

            var unknownFeatures = currentFeatures.Where(kvp => kvp.Value == WindowsFeatureState.Unknown).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            if (unknownFeatures.Count > 0)
            {
                validationSummary.Add(new SummaryData
                {
                    Name = "Windows Features with unknown states".ToLanguageString(),
                    Value = string.Join(", ", unknownFeatures.Keys).ToLanguageString()
                });
            }

            return validationSummary.ToArray();
        }

        /// <summary>
        /// Only the install flag is compared. A missing key in either dictionary gives false, and a
        /// value that is not a bool throws InvalidCastException.
        /// </summary>
        public override bool AreConfigurationsEqual(Dictionary<string, object> config1, Dictionary<string, object> config2)
        {
            return config1.ContainsKey(InstallParameterName) && config2.ContainsKey(InstallParameterName) && (bool)config1[InstallParameterName] == (bool)config2[InstallParameterName];
        }

        public override Dictionary<string, LanguageStringData> TestCurrentConfiguration(Action<TimeSpan> testProgress)
        {
            // This reads the cache without running dism. Callers such as TestAndSaveConfiguration
            // refresh the cache first.
            var currentFeatureState = GetFeatureStates(WindowsFeaturesService.RequiredFeatures, true);

            // A null message under the install key is the passing result.
            if (currentFeatureState.All(kvp => kvp.Value == WindowsFeatureState.Enabled))
            {
                return new Dictionary<string, LanguageStringData>
                {
                    {InstallParameterName, null}
                };
            }

            // Reaching this point with every feature enabled or pending means at least one is
            // pending. The result is message 502 listing the pending features.
            if (currentFeatureState.All(kvp => kvp.Value == WindowsFeatureState.Enabled || kvp.Value == WindowsFeatureState.EnablePending))
            {
                var installPendingFeatures = currentFeatureState.Where(kvp => kvp.Value == WindowsFeatureState.EnablePending).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                if (installPendingFeatures.Count > 0)
                {
                    var validation = new Dictionary<string, LanguageStringData>();
                    validation.Add(
                        InstallParameterName,
                        502.ToLanguageString(string.Join(", ", installPendingFeatures.Keys))
                    );
                    return validation;
                }
            }

            // Any other mix gives message 503, which lists only the disabled, disable-pending and
            // unknown features; pending ones are left out. For example, if IIS-StaticContent is
            // Disabled and IIS-WebServer is EnablePending, only IIS-StaticContent is listed.
            var invalidFeatures = currentFeatureState.Where(kvp => kvp.Value == WindowsFeatureState.Disabled || kvp.Value == WindowsFeatureState.DisablePending || kvp.Value == WindowsFeatureState.Unknown).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            var validation2 = new Dictionary<string, LanguageStringData>();
            validation2.Add(
                InstallParameterName,
                503.ToLanguageString(string.Join(", ", invalidFeatures.Keys))
            );
            return validation2;
        }

        public sealed override Dictionary<string, LanguageStringData> TestAndSaveConfiguration(Dictionary<string, object> configuration, Action<TimeSpan> testProgress)
        {
            try
            {
                // A missing key throws KeyNotFoundException and a non-bool value throws
                // InvalidCastException. The catch below returns either one as a message under the
                // install key.
                if ((bool)configuration[InstallParameterName])
                {
                    // This is a fresh query. If every feature is already enabled or pending, the
                    // enable run is skipped.
                    if (!GetFeatureStates(WindowsFeaturesService.RequiredFeatures, true).Values.All(v => v == WindowsFeatureState.Enabled || v == WindowsFeatureState.EnablePending))
                    {
                        // try install features
                        EnableFeatures(WindowsFeaturesService.RequiredFeatures);
                        // The enable run leaves no states in the cache; query them again for the test below.
                        GetFeatureStates(WindowsFeaturesService.RequiredFeatures);
                    }
                }

                // When the flag is false, nothing is changed and the test reads the cache from
                // whichever query ran last.
                return TestCurrentConfiguration(testProgress);
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
                return new Dictionary<string, LanguageStringData>
                {
                    {InstallParameterName, ex.Message.ToLanguageString()}
                };
            }
        }

        /// <summary>
        /// Get the state of the specified features
        /// </summary>
        /// <param name="featureNames"> List of feature names to check. </param>
        /// <param name="useCache"> If true, the cached feature states are used instead of querying the system. </param>
        /// <returns> Dictionary mapping feature names to their state. </returns>
        public Dictionary<string, WindowsFeatureState> GetFeatureStates(HashSet<string> featureNames, bool useCache = false)
        {
            // Holding the lock keeps a concurrent query or enable from clearing the cache while
            // this call fills or reads it.
            lock (allFeatureStates)
            {
                if (!useCache)
                {
                    startDismTool(DismCheckFeaturesArgs);
                }

                // The result holds exactly the requested names. A name dism did not report becomes
                // Unknown.
                return featureNames.ToDictionary(
                    featureName => featureName,
                    featureName => allFeatureStates.ContainsKey(featureName) ? allFeatureStates[featureName] : WindowsFeatureState.Unknown
                );
            }
        }

        /// <summary>
        /// Enable the specified Windows features
        /// </summary>
        /// <param name="featureNames"> List of feature names to enable. </param>
        public void EnableFeatures(HashSet<string> featureNames)
        {
            var dismArgs = new StringBuilder();
            dismArgs.Append(DismEnableFeaturesArgs);
            foreach (var featureName in featureNames)
            {
                // Names with any character other than a letter, a digit, '-', '_' or '.', such as
                // a space or '/', are skipped. This stops a name from adding extra dism switches.
                // If every name is skipped, dism still runs with no /FeatureName.
                if (string.IsNullOrEmpty(featureName) || featureName.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_' && ch != '.'))
                {
                    LogError($"Invalid feature name skipped: {featureName}");
                    continue;
                }
                dismArgs.Append($" /FeatureName:{featureName}");
            }

            // This takes the same lock as the query, because startDismTool clears the shared
            // cache.
            lock (allFeatureStates)
            {
                startDismTool(dismArgs.ToString());
            }
        }

        private void startDismTool(string dismArguments)
        {
            // The cache is cleared first so that it holds only this run's rows. If the process
            // fails to start, the cache stays empty.
            allFeatureStates.Clear();

            try
            {
                LogDebug($"Try starting dism process: dism.exe {dismArguments}");
                // UseShellExecute must be false for output redirection. Only standard output is
                // redirected.
                var startInfo = new ProcessStartInfo
                {
                    Arguments = dismArguments,
                    CreateNoWindow = true,
                    // Unix has no system dism.exe; the stand-in beside this program runs there.
                    FileName = Path.Combine(
                        Environment.OSVersion.Platform == PlatformID.Unix ? AppDomain.CurrentDomain.BaseDirectory : Environment.GetFolderPath(Environment.SpecialFolder.System),
                        "dism.exe"
                    ),
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };

                var process = new Process
                {
                    StartInfo = startInfo
                };
                // The handler is attached before Start and BeginOutputReadLine. After that, each
                // output line raises it asynchronously.
                process.OutputDataReceived += dismOutputReceived;
                process.Start();
                process.BeginOutputReadLine();
                // The parameterless WaitForExit also waits until the redirected output reaches its
                // end, so the cache is complete when this returns. There is no timeout.
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                // Start failures, such as a missing dism.exe, are only logged. Callers then see
                // every feature as Unknown.
                LogError($"Failed to start dism.exe: {ex.Message}");
            }
        }

        private void dismOutputReceived(object sender, DataReceivedEventArgs e)
        {
            LogDebug($"dism.exe output data: {e.Data}");
            // A null Data value marks the end of the stream. Blank lines also end up here and are
            // skipped.
            if (String.IsNullOrEmpty(e.Data))
            {
                LogDebug("No dism output received or output finished.");
                return;
            }
            // Only lines with exactly one '|' are considered. Two-part lines whose state text does
            // not parse, such as headers, are dropped further down.
            var parts = e.Data.Split('|');
            if (parts.Length != 2)
            {
                return;
            }
            var featureName = parts[0].Trim();
            // Removing every space turns "Enable Pending" into "EnablePending" so it matches the
            // enum member. The feature name is only trimmed.
            var featureStateString = parts[1].Replace(" ", "").Trim();
            LogDebug($"Raw feature state: '{featureName}' -> '{featureStateString}' ");
            // TryParse is case-sensitive here, and it also accepts numeric text such as "4".
            if (Enum.TryParse(featureStateString, out WindowsFeatureState featureState))
            {
                LogDebug(string.Format("Parsed feature state: '{0}' -> '{1}' ", featureName, featureState));
                // Add expects each feature to appear once per run, since the cache was emptied
                // when the run started.
                allFeatureStates.Add(featureName, featureState);
            }
            else
            {
                LogDebug($"Failed to parse feature state: '{featureName}' -> '{featureStateString}' ");
            }
        }
    }
}
