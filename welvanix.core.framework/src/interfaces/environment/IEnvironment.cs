/*
 * Feature contract for facts about the host, process, user and runtime, plus a settable exit code
 * and an ExitProcess method.
 */
using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    [SuppressTracing]
    public interface IEnvironment : IFeature
    {
        string HostName { get; }
        string DnsHostName { get; }

        string ProcessName { get; }
        int ProcessId { get; }

        string UserName { get; }
        string UserDomainName { get; }
        bool UserInteractive { get; }

        bool IsUnixPlatform { get; }
        int AppDomainId { get; }
        bool HasConsole { get; }
        Version RuntimeVersion { get; }

        /// <summary>
        /// ExitCode is the only settable member of this interface.
        /// </summary>
        int ExitCode { get; set; }

        void ExitProcess();
   }
}
