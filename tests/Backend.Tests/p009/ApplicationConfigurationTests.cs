/*
 * Checks the application configuration service on a temporary folder: values read from a config
 * file in the folder, a reload after that file changes, a malformed sibling file that must not
 * block the others, and defaults for missing keys. Services are started through
 * FolderApplicationPath.Run, and each test ends them with Terminate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using welvanix.core.framework.constants.configuration;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.services.configuration;
using Xunit;

namespace Backend.Tests.p009
{
    public class ApplicationConfigurationTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void ProductConfigFileIsLoadedAndReloadedWhenChanged()
        {
            // Run writes the given JSON as CARO.test.config.json, the same file that the test then
            // rewrites.
            var serviceManager = FolderApplicationPath.Run(folder, "{\"netMq\":{\"port\":5555}}");
            var configuration = serviceManager.GetFeature<IApplicationConfiguration>();

            Assert.Equal(5555, configuration.GetValue<int>(CoreFrameworkApplicationConfigurationValues.NetMqPort));
            // The host name is not in the file, so localhost is the value supplied for a missing
            // key.
            Assert.Equal("localhost", configuration.GetValue<string>(CoreFrameworkApplicationConfigurationValues.NetMqHostName));
            File.WriteAllText(Path.Combine(folder, "CARO.test.config.json"), "{\"netMq\":{\"port\":6666}}");
            // The reload happens some time after the write, so the port is polled every 50 ms for
            // up to 10 s before the final assertion.
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000 && configuration.GetValue<int>(CoreFrameworkApplicationConfigurationValues.NetMqPort) != 6666;)
                Thread.Sleep(50);
            Assert.Equal(6666, configuration.GetValue<int>(CoreFrameworkApplicationConfigurationValues.NetMqPort));
            serviceManager.RunServices(RunLevel.Terminate);
        }

        [Fact]
        public void BrokenConfigFileDoesNotStopTheOthers()
        {
            // Truncated JSON is written before Run so that it is in the folder when the services
            // load their configuration.
            File.WriteAllText(Path.Combine(folder, "CARO.broken.config.json"), "{ \"netMq\": ");
            var serviceManager = FolderApplicationPath.Run(folder, "{\"netMq\":{\"port\":5555}}");

            Assert.Equal(5555, serviceManager.GetFeature<IApplicationConfiguration>().GetValue<int>(CoreFrameworkApplicationConfigurationValues.NetMqPort));
            serviceManager.RunServices(RunLevel.Terminate);
        }

        [Fact]
        public void MissingValueGivesEachCallerItsOwnDefault()
        {
            var handler = new ConfigurationHandler();
            handler.LoadConfiguration("{\"netMq\":{\"port\":5555}}");

            // Asking twice with different defaults shows that a missing key's default is not
            // stored: each call returns its own.
            Assert.Equal(1, handler.GetValue("netMq.timeout", 1));
            Assert.Equal(2, handler.GetValue("netMq.timeout", 2));
            Assert.Equal(new[] { "a" }, handler.GetValues("netMq.hosts", new[] { "a" }));
            Assert.Equal(new[] { "b" }, handler.GetValues("netMq.hosts", new[] { "b" }));
        }
    }
}
