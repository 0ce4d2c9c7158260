/*
 * Reports the process's CPU usage as an int and its memory as a long.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    public interface IProcessResourceInformation : IFeature
    {
        int ProcessCpuUsage { get; }
        long ProcessMemory { get; }
    }
}
