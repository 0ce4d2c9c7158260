/*
 * Finds configuration files in the given directories, hands each file's full text to a
 * configuration receiver, and reloads a file when the optional watcher reports a change. Files are
 * collected per directory and then per search pattern, top level only, and loaded in that order.
 * Directories that do not exist are skipped. Load errors are logged and never rethrown.
 */
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.io;
using System;
using System.Collections.Generic;
using System.IO;

namespace welvanix.core.framework.services.configuration
{
    public sealed class ConfigurationLoader
    {
        public void Load(IConfigurationReceiver configurationReceiver, IFileSystem fileSystem, IFileWatcher? fileWatcher, Action<string> logDebug, Action<string> logError, string[] configurationPaths, string[] fileSearchPatterns)
        {
            var files = new List<string>();
            foreach (string configurationPath in configurationPaths)
            {
                foreach (string fileSearchPattern in fileSearchPatterns)
                {
                    // The directory check runs once per pattern. A file that matches two patterns
                    // is listed twice and is loaded and watched twice.
                    if (fileSystem.DirectoryExists(configurationPath))
                        files.AddRange(fileSystem.GetFiles(configurationPath, fileSearchPattern, SearchOption.TopDirectoryOnly));
                }
            }
            loadConfigurationFiles(files.ToArray(), configurationReceiver, fileSystem, fileWatcher, logDebug, logError);
        }

        private void loadConfigurationFiles(string[] configurationFilePaths, IConfigurationReceiver configurationReceiver, IFileSystem fileSystem, IFileWatcher? fileWatcher, Action<string> logDebug, Action<string> logError)
        {
            foreach (string configurationFile in configurationFilePaths)
            {
                loadConfigurationFile(configurationFile, configurationReceiver, fileSystem, logDebug, logError);
                // The change handler reloads only the file that changed, into the same receiver.
                // With no watcher, each file is read once.
                fileWatcher?.RegisterFileChangedHandler(configurationFile, cfp => loadConfigurationFile(cfp, configurationReceiver, fileSystem, logDebug, logError));
            }
        }

        private void loadConfigurationFile(string configurationFilePath, IConfigurationReceiver configurationReceiver, IFileSystem fileSystem, Action<string> logDebug, Action<string> logError)
        {
            // A file that is missing at read time, for example one deleted before a change event,
            // is skipped without logging.
            if (fileSystem.FileExists(configurationFilePath))
            {
                try
                {
                    configurationReceiver.LoadConfiguration(fileSystem.ReadAllText(configurationFilePath));
                    logDebug("Configuration file " + configurationFilePath + " loaded.");
                }
                catch (Exception ex)
                {
                    // Errors from reading the file or from the receiver are logged with the full
                    // exception, and the remaining files still load.
                    logError($"Failed to load configuration file {configurationFilePath}: {ex}");
                }
            }
        }
    }
}
