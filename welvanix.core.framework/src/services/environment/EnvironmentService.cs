using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces;
using welvanix.core.framework.interfaces.environment;

namespace welvanix.core.framework.services.environment
{
    /// <summary>
    /// Host names resolve in order: the static override from SetChangedMachineName, then the
    /// machineName command line parameter, then the real machine.
    /// </summary>
    public sealed class EnvironmentService : Service, IEnvironment
    {
        #region Fields

        /// <summary>
        /// Static, so the override applies to every EnvironmentService instance in the app domain.
        /// </summary>
        private static string changedMachineName;
        private static string changedMachineDnsName;

        private readonly bool canExitProcess;

        [InjectedService(RunLevel.Configure)]
        private ICommandLine commandLine;

        private string dnsHostName;

        private string hostName;

        #endregion Fields

        #region Constructors

        public EnvironmentService(bool canExitProcess = true)
        {
            this.canExitProcess = canExitProcess;
        }

        #endregion Constructors

        #region IEnvironment Members

        /// <summary>
        /// Gets the name of the current computer.
        /// </summary>
        /// <value>
        /// A string containing the name of this computer.
        /// </value>
        public string HostName
        {
            // Every source yields an upper-case name; the fallback is evaluated on each read.
            get { return changedMachineName ?? hostName ?? System.Environment.MachineName.ToUpper(); }
        }

        /// <summary>
        /// Gets the DNS hostname of the current computer.
        /// </summary>
        /// <value>
        /// A string containing the DNS computer name.
        /// </value>
        public string DnsHostName
        {
            // The fallback does a DNS lookup on every read.
            get { return changedMachineDnsName ?? dnsHostName ?? System.Net.Dns.GetHostEntry("localhost").HostName; }
        }

        /// <summary>
        /// Gets the name of the current process.
        /// </summary>
        /// <value>
        /// A string containing the name of the current process.
        /// </value>
        public string ProcessName
        {
            get { return Process.GetCurrentProcess().ProcessName; }
        }

        /// <summary>
        /// Gets the id of the current process.
        /// </summary>
        /// <value>
        /// An integer containing the id of the current process.
        /// </value>
        public int ProcessId
        {
            get { return Process.GetCurrentProcess().Id; }
        }

        /// <summary>
        /// Gets the user name of the person who is associated with the current
        /// thread.
        /// </summary>
        /// <value>The user name of the person who is associated with the
        /// current thread.</value>
        public string UserName
        {
            // Lower-cased so user names compare consistently regardless of how the OS reports
            // them.
            get { return System.Environment.UserName.ToLower(); }
        }

        /// <summary>
        /// Gets the network domain name associated with the current user.
        /// </summary>
        /// <value><c>String</c> containing the fully qualified network domain name.</value>
        public string UserDomainName
        {
            get { return System.Environment.UserDomainName.ToUpper(); }
        }

        /// <summary>
        /// Gets a value indicating whether the current process is running in user
        /// interactive mode.
        /// </summary>
        /// <value>
        /// <c>true</c> if the current process is running in user interactive mode;
        /// otherwise, <c>false</c>.
        /// </value>
        public bool UserInteractive
        {
            // Mono reports false always; on Unix a program reads its console (Enter, end of input or its parent's newline).
            get { return System.Environment.UserInteractive || IsUnixPlatform; }
        }

        /// <summary>
        /// Gets a value indicating whether the current platform is unix.
        /// </summary>
        /// <value>
        /// <c>true</c> if the process process is running on unix platform;
        /// otherwise, <c>false</c>.
        /// </value>
        public bool IsUnixPlatform
        {
            get
            {
                return System.Environment.OSVersion.Platform == PlatformID.MacOSX ||
                       System.Environment.OSVersion.Platform == PlatformID.Unix;
            }
        }

        /// <summary>
        /// Gets an integer that uniquely identifies the current application domain
        /// on the current process.
        /// </summary>
        /// <value>A 32-bit signed integer that uniquely identifies the current
        /// application domain.</value>
        public int AppDomainId
        {
            get { return AppDomain.CurrentDomain.Id; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has console.
        /// </summary>
        public bool HasConsole
        {
            // A zero handle counts as no console, so services and processes without a main window
            // report false.
            get { return Process.GetCurrentProcess().MainWindowHandle != IntPtr.Zero; }
        }

        /// <summary>
        /// Gets the runtime version.
        /// </summary>
        public Version RuntimeVersion
        {
            get
            {
                var targetFrameworkName = AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName;
                // Prefers the target framework declared for the app domain; without one, the
                // running CLR version is used.
                return targetFrameworkName != null
                           ? new FrameworkName(targetFrameworkName).Version
                           : System.Environment.Version;
            }
        }

        /// <summary>
        /// Gets or sets the exit code.
        /// </summary>
        /// <value>Exit code of the application.</value>
        public int ExitCode
        {
            get { return System.Environment.ExitCode; }
            set { System.Environment.ExitCode = value; }
        }

        /// <summary>
        /// Exit process
        /// </summary>
        public void ExitProcess()
        {
            // When constructed with canExitProcess false, the call does nothing, so hosts can keep
            // the process alive.
            if (canExitProcess)
                System.Environment.Exit(ExitCode);
        }

        #endregion IEnvironment Members

        protected override void Configure()
        {
            base.Configure();

            // Get machineName command line parameter value
            var cmdMachineName = commandLine.GetParameterValue("machineName", string.Empty);
            // An empty or missing parameter keeps the real machine name.
            if (!string.IsNullOrEmpty(cmdMachineName))
            {
                hostName = cmdMachineName.ToUpper();
                // Derives the DNS name by replacing the real machine name inside the local FQDN,
                // e.g. "SRV1.CORP.LOCAL" with machineName "web2" gives "web2.corp.local". Both
                // sides are upper-cased first so the match ignores case.
                dnsHostName = System.Net.Dns.GetHostEntry("localhost").HostName
                                            .ToUpper()
                                            .Replace(System.Environment.MachineName.ToUpper(), cmdMachineName).ToLower();
            }
        }

        public static void SetChangedMachineName(string changedMachineName)
        {
            // Null or empty clears the override, returning to the command line or real names.
            if (string.IsNullOrEmpty(changedMachineName))
            {
                EnvironmentService.changedMachineName = null;
                changedMachineDnsName = null;
            }
            else
            {
                EnvironmentService.changedMachineName = changedMachineName.ToUpper();
                changedMachineDnsName = System.Net.Dns.GetHostEntry("localhost").HostName
                                                          .ToUpper()
                                                          .Replace(System.Environment.MachineName.ToUpper(),
                                                                   changedMachineName).ToLower();
            }
        }
    }
}
