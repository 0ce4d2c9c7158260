using welvanix.core.framework.services;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.fileSystem.connector
{
    /// <summary>This implementation of the technology configuration connector is used instead of the technology connector when running the automated tests.</summary>
    public sealed class FileSystemSimulationTechnologyConfigurationConnector : FileSystemTechnologyConfigurationConnector
    {
        /// <summary>
        /// The simulation leaves the scan parameter exactly as passed in and skips the real
        /// configuration step.
        /// </summary>
        public override SystemScanTaskParameter ConfigureSystemScanParameter(ServiceManager serviceManager, SystemScanTaskParameter parameter)
        {
            // Returning the same instance means callers see no changes to the parameter.
            return parameter; // we do nothing to it
        }
    }
}
