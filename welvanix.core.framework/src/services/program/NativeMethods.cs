/*
 * Declares P/Invoke entry points of the Windows service control manager. A manager handle from
 * OpenSCManager is passed to OpenService or CreateService; the service handle they return is used
 * with DeleteService; each handle is freed with CloseServiceHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace welvanix.core.framework.services.program
{
    /// <summary>
    /// Service control manager calls of advapi32 used to install and remove the Windows service.
    /// </summary>
    internal static class NativeMethods
    {
        internal static class AccessMask
        {
            /// <summary>
            /// Passed as a desiredAccess value.
            /// </summary>
            public const uint WinstaAllAccess = 0x37F;
        }

        /// <summary>
        /// The W entry points with CharSet.Unicode marshal strings as UTF-16. On failure these
        /// calls return IntPtr.Zero, and SetLastError lets callers read the cause through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenService(IntPtr serviceControlManagerHandle, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateService(IntPtr serviceControlManagerHandle, string serviceName, string displayName, uint desiredAccess, uint serviceType,
                                                    uint startType, uint errorControl, string binaryPathName, string loadOrderGroup, string tagId,
                                                    string dependencies, string serviceStartName, string password);

        /// <summary>
        /// MarshalAs Bool maps the 4-byte Win32 BOOL; false means the call failed and the last
        /// error is set.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteService(IntPtr serviceHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CloseServiceHandle(IntPtr serviceHandle);
    }
}
