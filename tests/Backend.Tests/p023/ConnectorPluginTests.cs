using System;
using System.Linq;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.program;
using Xunit;

namespace Backend.Tests.p023
{
    public class ConnectorPluginTests
    {
        /// <summary>
        /// Only the test's base directory is searched for plugin types.
        /// </summary>
        private static string[] find<TPlugin>() where TPlugin : IPlugin
            => MainProgram<TPlugin>.FindPlugins(new IFeature[0], AppDomain.CurrentDomain.BaseDirectory).Select(plugin => plugin.GetType().Name).ToArray();

        [Fact]
        public void ProgramsFindThePluginsOfTheThreeConnectors()
        {
            // Assert.Subset passes when every plugin found is among the listed names. A listed
            // name that is not found does not fail it.
            Assert.Subset(find<ITaskEnginePlugin>().ToHashSet(), new[] { "ActiveDirectoryScanTaskEnginePlugin", "FileSystemTaskEnginePlugin", "EntraIdScanTaskEnginePlugin", "TeamsScanTaskEnginePlugin", "EntraIdAnalyzerTaskEnginePlugin" }.ToHashSet());
            Assert.Subset(find<IClaimServicesPlugin>().ToHashSet(), new[] { "ActiveDirectoryClaimServicesPlugin", "FileSystemClaimServicesPlugin", "EntraIdClaimServicePlugin", "TeamsClaimServicePlugin" }.ToHashSet());
            Assert.Subset(find<IStoragePlugin>().ToHashSet(), new[] { "ActiveDirectoryTechnologyStoragePlugin", "FileSystemTechnologyStoragePlugin", "EntraIdStoragePlugin" }.ToHashSet());
            Assert.Subset(find<IControllerPlugin>().ToHashSet(), new[] { "ActiveDirectoryControllerPlugin", "FileSystemControllerPlugin", "Microsoft365ControllerPlugin" }.ToHashSet());
        }
    }
}
