/*
 * Checks that the storage program's plugin discovery, run over the test assembly's folder with no
 * features, finds the plugins from .mssql.plugins namespaces and orders them by initialization
 * rank.
 */
using System.IO;
using System.Linq;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.program;
using Xunit;

namespace Backend.Tests.p028
{
    public class MsSqlStoragePluginTests
    {
        [Fact]
        public void TheStorageProgramFindsTheMsSqlPluginsInRankOrder()
        {
            var plugins = MainProgram<IStoragePlugin>.FindPlugins(new IFeature[0], Path.GetDirectoryName(typeof(MsSqlStoragePluginTests).Assembly.Location))
                .Where(plugin => plugin.GetType().Namespace.EndsWith(".mssql.plugins")).Select(plugin => plugin.GetType().FullName + " " + plugin.InitializationRank).ToArray();

            Assert.Equal(new[] { "welvanix.core.storages.mssql.plugins.CoreStoragePlugin 1", "welvanix.core.storages.mssql.plugins.MsSqlStoragePlugin 1000" }, plugins.Take(2));
            // The two plugins sharing rank 1200 have no fixed order between them, so they are
            // sorted as text before comparing.
            Assert.Equal(new[] { "welvanix.technologies.storages.mssql.plugins.MsSqlStoragePlugin 1200", "welvanix.technologies.storages.report.mssql.plugins.MsSqlStoragePlugin 1200" }, plugins.Skip(2).OrderBy(p => p));
        }
    }
}
