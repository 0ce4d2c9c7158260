/*
 * Loads the application configuration from JSON files when the service reaches its Configure
 * stage. It collects four candidate directories: the folder of the running assembly, the
 * installation binary and configuration paths, and the machine configuration path. It also builds
 * four file-name patterns from the application id and the product name. A new ConfigurationLoader
 * receives all of these, together with the injected configuration, file system, file watcher and
 * logging callbacks. The injected fields are marked for the Configure run level, and Configure
 * reads every one of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.configuration
{
    public sealed class ApplicationConfigurationLoaderService : Service, IApplicationConfigurationLoader
    {
        protected override void Configure()
        {
            base.Configure();

            configurationLoader = new ConfigurationLoader();
            // The case-insensitive set drops a directory given twice, for example when the
            // assembly folder equals InstallationBinaryPath, so the loader receives it only once.
            var configurationPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                applicationPath.InstallationBinaryPath,
                applicationPath.InstallationConfigurationPath,
                applicationPath.MachineConfigurationPath
            };
            // The patterns cover the application id and the product name, each as an exact
            // "<name>.config.json" and as a "<name>.*.config.json" wildcard.
            configurationLoader.Load(
                applicationConfiguration,
                fileSystem,
                fileWatcher,
                LogDebug,
                LogError,
                configurationPaths.ToArray(),
                new[]
                {
                    applicationInfo.ApplicationId + ".*.config.json",
                    applicationInfo.ApplicationId + ".config.json",
                    applicationInfo.ProductName + ".*.config.json",
                    applicationInfo.ProductName + ".config.json"
                }
            );
        }

        private ConfigurationLoader configurationLoader;

        [InjectedService(RunLevel.Configure)]
        private IApplicationConfiguration applicationConfiguration;

        [InjectedService(RunLevel.Configure)]
        private IFileSystem fileSystem;

        [InjectedService(RunLevel.Configure)]
        private IFileWatcher fileWatcher;

        [InjectedService(RunLevel.Configure)]
        private IApplicationInfo applicationInfo;

        [InjectedService(RunLevel.Configure)]
        private IApplicationPath applicationPath;
    }
}
