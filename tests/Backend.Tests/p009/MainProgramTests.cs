/*
 * Checks that MainProgram<T>.FindPlugins collects the plugins of one interface from two sources:
 * the features passed in, and the assemblies in the test binaries' folder. The listed instances
 * come back as given and each plugin appears once. The result is sorted by InitializationRank, and
 * a kind with no plugins yields an empty result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.plugins;
using welvanix.core.framework.plugins.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.program;
using Xunit;

namespace Backend.Tests.p009
{
    public class MainProgramTests
    {
        /// <summary>
        /// A storage plugin known only to the tests, with rank 500 and no services of its own; the
        /// single match below shows it is not returned twice.
        /// </summary>
        private sealed class ListedStoragePlugin : Service, IStoragePlugin
        {
            public int InitializationRank => 500;
            public Service[] GetPluginServices(List<IFeature> services) => new Service[0];
            public void RegisterExternalResources(ServiceManager serviceManager) { }
        }

        [Fact]
        public void FindsListedAndAssemblyPluginsOfItsKindOnceInRankOrder()
        {
            var listed = new CoreStoragePlugin();
            var plugins = MainProgram<IStoragePlugin>.FindPlugins(new IFeature[] { listed, new ListedStoragePlugin() }, Path.GetDirectoryName(typeof(MainProgramTests).Assembly.Location));

            // Assert.Same shows the listed CoreStoragePlugin object itself is returned, not a
            // second instance created from its type.
            Assert.Same(listed, Assert.Single(plugins, plugin => plugin is CoreStoragePlugin));
            Assert.Single(plugins, plugin => plugin is ListedStoragePlugin);
            Assert.Contains(plugins, plugin => plugin is TaskPipelineStoragePlugin);
            // Comparing the ranks with a sorted copy of themselves requires ascending order; equal
            // ranks pass because OrderBy is stable.
            Assert.Equal(plugins.Select(plugin => plugin.InitializationRank).OrderBy(rank => rank), plugins.Select(plugin => plugin.InitializationRank));
            // When no listed feature or folder assembly implements INoPlugin, the result is empty
            // rather than null.
            Assert.Empty(MainProgram<INoPlugin>.FindPlugins(new IFeature[] { listed }, Path.GetDirectoryName(typeof(MainProgramTests).Assembly.Location)));
        }
    }
}
