/*
 * Runs the Win32 logon call for impersonation and declares token duplication and handle closing.
 * LogonUser logs before and after the native call, then returns the success flag with the token
 * and an error number.
 */
using System;
using System.Runtime.InteropServices;

namespace welvanix.core.framework.services.security.impersonation
{
    internal static class Win32
    {
        /// <summary>
        /// Zero selects the system's default logon provider.
        /// </summary>
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// The Unicode entry point takes the strings as UTF-16, and SetLastError keeps the failure
        /// code for GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool nativeLogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DuplicateToken(IntPtr existingToken, int impersonationLevel, out IntPtr duplicateToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The error is read right after the call, before the log callback can run other Win32 calls.
        /// </summary>
        internal static bool LogonUser(string userName, string domainName, string password, int loginType, Action<string> log, out IntPtr token, out int lastErrorNumber)
        {
            log("LogonUser with login type " + loginType);
            var result = nativeLogonUser(userName, domainName, password, loginType, LOGON32_PROVIDER_DEFAULT, out token);
            // A success reports zero, since the last error is read only after a failure.
            lastErrorNumber = result ? 0 : Marshal.GetLastWin32Error();
            // For example, error 5 is logged as "failed with error 5".
            log(result ? "succeeded" : "failed with error " + lastErrorNumber);
            return result;
        }
    }
}
