/*
 * Feature contract for installation paths, machine-wide data, configuration, log and temp paths,
 * and the configuration path of a named user or of the current user.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    public interface IApplicationPath : IFeature
    {
        string InstallationBinaryPath { get; }
        string InstallationConfigurationPath { get; }

        string MachineDataRootPath { get; }
        string MachineConfigurationPath { get; }
        string MachineLogPath { get; }
        string MachineTempPath { get; }

        string GetUserConfigurationPath(string userName);
        string GetCurrentUserConfigurationPath();
    }
}
