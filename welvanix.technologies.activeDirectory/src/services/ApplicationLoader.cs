/*
 * Runs a program under other credentials through CreateProcessWithLogonW, waits for it, and turns
 * the outcome into a bool, logging on each failure path. The password lives in unmanaged memory
 * only for the call and is wiped in the outer finally. The returned process and thread handles are
 * closed in the inner finally. Outside Windows NT it only logs a warning and returns false.
 */
namespace welvanix.technologies.activeDirectory.services
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Security;

    using welvanix.core.framework.interfaces.logging;

    /// <summary>
    /// Starts a program as another user through CreateProcessWithLogonW, for when the managed start
    /// with credentials fails. There is no such call outside Windows, so there it reports failure.
    /// </summary>
    public static class ApplicationLoader
    {
        /// <summary>
        /// Loads the user's profile for the new process.
        /// </summary>
        private const int LogonWithProfile = 1;
        /// <summary>
        /// Creation flag that gives a console program no window; it is ORed with the priority
        /// class.
        /// </summary>
        private const int CreateNoWindow = 0x08000000;
        /// <summary>
        /// Value WaitForSingleObject returns when the time-out elapses before the process ends.
        /// </summary>
        private const uint WaitTimeout = 0x102;

        /// <summary>
        /// True when the program ran and ended with exit code 0 within the time-out (milliseconds).
        /// </summary>
        public static bool Start(int timeOut, string fileName, string arguments, string domain, string userName, SecureString password, ILogger log, ProcessPriorityClass priority)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                log?.Warning(nameof(ApplicationLoader), $"Starting {fileName} as {domain}\\{userName} needs Windows");
                return false;
            }

            // A null password passes a null pointer. Otherwise the SecureString is copied as plain
            // Unicode into unmanaged memory that only the outer finally releases.
            var passwordPointer = password == null ? IntPtr.Zero : Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                // Size must hold the marshalled structure size for the call to accept it. All
                // other fields stay zero, which gives default start-up settings.
                var startupInfo = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>() };
                // Because applicationName is null, the program is the command line's first token,
                // and quoting fileName keeps a path with spaces as one token. ProcessPriorityClass
                // values equal the native priority flags, so Normal (0x20) gives flags 0x08000020.
                if (!CreateProcessWithLogonW(userName, domain, passwordPointer, LogonWithProfile, null, $"\"{fileName}\" {arguments}",
                        CreateNoWindow | (int)priority, IntPtr.Zero, null, ref startupInfo, out var processInformation))
                {
                    log?.Error(nameof(ApplicationLoader), $"Starting {fileName} as {domain}\\{userName} failed: {Marshal.GetLastWin32Error()}");
                    return false;
                }

                try
                {
                    // A timeOut of -1 casts to 0xFFFFFFFF, which waits without limit.
                    if (WaitForSingleObject(processInformation.Process, (uint)timeOut) == WaitTimeout)
                    {
                        log?.Warning(nameof(ApplicationLoader), $"{fileName} did not end within {timeOut} ms");
                        return false;
                    }

                    // Only exit code 0 counts as success. Any other code is logged and gives
                    // false.
                    GetExitCodeProcess(processInformation.Process, out var exitCode);
                    log?.Info(nameof(ApplicationLoader), $"{fileName} ended with {exitCode}");
                    return exitCode == 0;
                }
                finally
                {
                    // Both handles come from the successful create, so they are closed on every
                    // later path, including the time-out return.
                    CloseHandle(processInformation.Process);
                    CloseHandle(processInformation.Thread);
                }
            }
            finally
            {
                // ZeroFreeGlobalAllocUnicode overwrites the plain password before freeing it. This
                // is skipped when no copy was made.
                if (passwordPointer != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(passwordPointer);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int Size;
            public string Reserved, Desktop, Title;
            public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
            public short ShowWindow, Reserved2;
            public IntPtr Reserved3, StdInput, StdOutput, StdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr Process, Thread;
            public int ProcessId, ThreadId;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessWithLogonW(string userName, string domain, IntPtr password, int logonFlags, string applicationName, string commandLine,
            int creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll")]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
