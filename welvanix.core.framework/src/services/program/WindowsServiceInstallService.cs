/*
 * Registers or removes this program as a Windows service during Load, when the command line holds
 * --install or --uninstall. Load takes the service name from the entry assembly title and calls
 * createWindowsService or deleteWindowsService. Those two methods talk to the service control
 * manager through NativeMethods and store the Win32 error in LastError, which only feeds the
 * failure log message. After either action the run level is aborted.
 * GetPreRequisiteServiceInterfaceTypes asks for the command line and logger at Load, which Load
 * then fetches with GetDependentService.
 */
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace welvanix.core.framework.services.program
{
    public sealed class WindowsServiceInstallService : Service, IServicePreRequisites
    {
        private const uint ServiceOpenAccess = 0xF003F;
        private const uint ServiceAllAccess = 0xF01FF;
        private const uint ServiceWin32OwnProcess = 0x10;
        private const uint ServiceDemandStart = 0x3;
        private const uint ServiceErrorNormal = 0x1;

        /// <summary>
        /// Holds the Win32 error of the last recorded native call. In createWindowsService the
        /// OpenService result is not recorded, so after a failed create it holds the CreateService
        /// error.
        /// </summary>
        private int LastError { get; set; }

        /// <summary>
        /// Only Load has prerequisites; every other run level returns null.
        /// </summary>
        public IEnumerable<Type>? GetPreRequisiteServiceInterfaceTypes(RunLevel runLevel)
        {
            return runLevel switch
            {
                RunLevel.Load => new[] { typeof(ICommandLine), typeof(ILogger) },
                _ => null
            };
        }

        /// <summary>
        /// Returns true only when the manager opened, CreateService returned a handle and closing
        /// that handle succeeded. If the manager can't be opened, it returns false with LastError
        /// from OpenSCManager.
        /// </summary>
        private bool createWindowsService(string serviceName, string serviceDisplayName, string commandLine)
        {
            var result = false;

            // Each Win32 error is read right after the call, before any other call can overwrite
            // it.
            var serviceControlManagerHandle = NativeMethods.OpenSCManager(Environment.MachineName, null, NativeMethods.AccessMask.WinstaAllAccess);

            this.LastError = Marshal.GetLastWin32Error();

            if (!IntPtr.Zero.Equals(serviceControlManagerHandle))
            {
                var serviceHandle = NativeMethods.OpenService(serviceControlManagerHandle, serviceName, ServiceOpenAccess);

                // An existing service of the same name is deleted first so install replaces it.
                if (!IntPtr.Zero.Equals(serviceHandle))
                {
                    NativeMethods.DeleteService(serviceHandle);
                    NativeMethods.CloseServiceHandle(serviceHandle);
                }

                // Own process, started on demand, normal error handling; the command line is the
                // binary path followed by its arguments.
                serviceHandle = NativeMethods.CreateService(serviceControlManagerHandle, serviceName, serviceDisplayName,
                                                            ServiceAllAccess, ServiceWin32OwnProcess,
                                                            ServiceDemandStart, ServiceErrorNormal, commandLine,
                                                            null, null, null, null, string.Empty);

                this.LastError = Marshal.GetLastWin32Error();

                if (!IntPtr.Zero.Equals(serviceHandle))
                {
                    // Success is reported only when a handle was created and closed.
                    result = NativeMethods.CloseServiceHandle(serviceHandle);
                }

                NativeMethods.CloseServiceHandle(serviceControlManagerHandle);
            }

            return result;
        }

        /// <summary>
        /// Returns false when the manager or the service can't be opened, with LastError from that
        /// call. Otherwise it returns the DeleteService result and that call's error.
        /// </summary>
        private bool deleteWindowsService(string serviceName)
        {
            var result = false;

            var serviceControlManagerHandle = NativeMethods.OpenSCManager(Environment.MachineName, null, NativeMethods.AccessMask.WinstaAllAccess);

            this.LastError = Marshal.GetLastWin32Error();

            if (!IntPtr.Zero.Equals(serviceControlManagerHandle))
            {
                var serviceHandle = NativeMethods.OpenService(serviceControlManagerHandle, serviceName, ServiceOpenAccess);

                this.LastError = Marshal.GetLastWin32Error();

                if (!IntPtr.Zero.Equals(serviceHandle))
                {
                    result = NativeMethods.DeleteService(serviceHandle);

                    this.LastError = Marshal.GetLastWin32Error();

                    NativeMethods.CloseServiceHandle(serviceHandle);
                }

                NativeMethods.CloseServiceHandle(serviceControlManagerHandle);
            }

            return result;
        }

        /// <summary>
        /// An argument that is not empty and holds no space, tab or quote is returned unchanged.
        /// Any other argument is wrapped in quotes. For example, a"b becomes "a\"b", C:\my dir\
        /// becomes "C:\my dir\\", and an empty argument becomes "".
        /// </summary>
        private static string quoteArgument(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }

            var builder = new System.Text.StringBuilder("\"");
            var backslashes = 0;

            foreach (var c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // A run of backslashes before a quote is doubled, plus one more to escape the
                // quote. Before any other character the run is copied as it is.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            builder.Append('\\', backslashes * 2).Append('"');

            return builder.ToString();
        }

        protected override void Load()
        {
            base.Load();

            var commandLineArguments = this.GetDependentService<ICommandLine>()!.Arguments;

            if (commandLineArguments.Any(arg => arg.Equals("--install", StringComparison.OrdinalIgnoreCase)))
            {
                // The service name comes from the entry assembly title, and the same title is used
                // by uninstall, so both must match.
                var serviceName = Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyTitleAttribute>().First().Title!;
                // The assembly description, not a separate name, is passed to CreateService as the
                // display name.
                var serviceDescription = Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyDescriptionAttribute>().First().Description!;
                // Each remaining argument is quoted on its own, so one holding spaces stays a
                // single argument when the service starts.
                var serviceStartCommandLine = commandLineArguments.Where(arg => !arg.Equals("--install", StringComparison.OrdinalIgnoreCase)).Select(quoteArgument);

                // The executable path is quoted so paths with spaces work; all other arguments
                // except --install become the service's start arguments.
                this.GetDependentService<ILogger>()!.Info(nameof(WindowsServiceInstallService), this.createWindowsService(serviceName, serviceDescription, "\"" + Process.GetCurrentProcess().MainModule!.FileName! + "\" " + string.Join(" ", serviceStartCommandLine)) ?
                                                                                                    "Service installed successfully." : $"Failed to install the service. Errorcode: {this.LastError}");

                // Install and uninstall only change the registration; the run is aborted
                // afterwards so the services never start.
                this.ServiceManager.AbortRunLevel();
            }

            // This check runs on its own after the install check. With both flags given, the
            // program installs and then uninstalls the service of the same name.
            if (commandLineArguments.Any(arg => arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                var serviceName = Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyTitleAttribute>().First().Title!;
                this.GetDependentService<ILogger>()!.Info(nameof(WindowsServiceInstallService), this.deleteWindowsService(serviceName) ? "Service uninstalled successfully." : $"Failed to uninstall the service. Errorcode: {this.LastError}");

                this.ServiceManager.AbortRunLevel();
            }
        }

        public WindowsServiceInstallService()
        {
        }
    }
}
