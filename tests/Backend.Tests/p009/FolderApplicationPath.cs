using System.IO;
using System.Linq;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using Xunit;

namespace Backend.Tests.p009
{
    /// <summary>
    /// Puts every machine path into one test folder. ApplicationPathService uses fixed folders under /etc and /var on Unix
    /// and reads no setting for them; registered ahead of a cluster, this one is its IApplicationPath (the first provider wins).
    /// </summary>
    internal sealed class FolderApplicationPath(string folder) : Service, IApplicationPath
    {
        public string InstallationBinaryPath => folder;
        public string InstallationConfigurationPath => folder;
        public string MachineDataRootPath => folder;
        public string MachineConfigurationPath => folder;
        public string MachineLogPath => folder;
        public string MachineTempPath => folder;
        public string GetUserConfigurationPath(string userName) => folder;
        public string GetCurrentUserConfigurationPath() => folder;

        /// <summary>Writes the product's config file into the folder and runs the common services with the given ones up to Run.</summary>
        public static ServiceManager Run(string folder, string configuration, params IFeature[][] services)
        {
            File.WriteAllText(Path.Combine(folder, "CARO.test.config.json"), configuration);
            var serviceManager = new ServiceManager(new[] { new IFeature[] { new FolderApplicationPath(folder) }, FrameworkServiceClusters.CommonApplicationServices }.Concat(services).ToArray());
            Assert.True(serviceManager.RunServices(RunLevel.Run));
            return serviceManager;
        }
    }
}
