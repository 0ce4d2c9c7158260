/*
 * Enables, disables and lists Windows privileges on an access token through advapi32 P/Invoke. On
 * Unix the methods return false or an empty array. Enabling and disabling share one path: the name
 * is looked up to a LUID, wrapped in a one-entry TOKEN_PRIVILEGES and applied. Listing copies the
 * token's privilege array into unmanaged memory and maps its enabled entries back to names. The
 * caller owns the token handle, and nothing here closes it.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace welvanix.core.framework.services.security.tokenPrivileges
{
    /// <summary>
    /// Windows token privileges; Unix tokens have none, so nothing is enabled there.
    /// </summary>
    public sealed class TokenPrivilegesService : Service, ITokenPrivileges
    {
        /// <summary>
        /// The privileges that administrative work on files and security descriptors needs.
        /// </summary>
        public static readonly string[] AdministrativePrivilegeNames = { "SeBackupPrivilege", "SeRestorePrivilege", "SeSecurityPrivilege", "SeTakeOwnershipPrivilege" };

        /// <summary>
        /// Attribute bit that marks a privilege as enabled; it is both tested when listing and set
        /// when enabling.
        /// </summary>
        private const int SE_PRIVILEGE_ENABLED = 2;
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;
        /// <summary>
        /// Information class passed to GetTokenInformation to read the token's privilege array.
        /// </summary>
        private const int TokenPrivilegesClass = 3;

        [InjectedService(RunLevel.Load)] private IEnvironment environment;

        /// <summary>
        /// Native 64-bit locally unique id split into two 32-bit halves, 8 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Native layout with room for exactly one privilege, which is why adjust changes one
        /// privilege per call. With Pack = 4 the LUID sits at offset 4, for 16 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID Luid;
            public int Attributes;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeName(string systemName, ref LUID luid, StringBuilder name, ref int nameLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, int informationLength, out int returnLength);

        public bool EnableTokenPrivilege(IntPtr token, string privilegeName)
        {
            return adjust(token, privilegeName, SE_PRIVILEGE_ENABLED);
        }

        public bool DisableTokenPrivilege(IntPtr token, string privilegeName)
        {
            // Attributes 0 clears the enabled flag.
            return adjust(token, privilegeName, 0);
        }

        public string[] GetEnabledTokenPrivilegeNames(IntPtr token)
        {
            if (environment.IsUnixPlatform)
                return new string[0];
            // This first call passes a zero-length buffer only to learn the needed size in length,
            // so its failure is expected and ignored.
            GetTokenInformation(token, TokenPrivilegesClass, IntPtr.Zero, 0, out var length);
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenPrivilegesClass, buffer, length, out length))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                var names = new List<string>();
                // The buffer holds a 4-byte count, then count entries of 12 bytes each.
                var count = Marshal.ReadInt32(buffer);
                for (var i = 0; i < count; i++)
                {
                    // Each entry is a LUID (8 bytes) followed by its attributes (4 bytes).
                    var entry = IntPtr.Add(buffer, 4 + i * 12);
                    // An entry's attributes are at offset 8. For example, the third entry's
                    // attributes are 4 + 2*12 + 8 = 36 bytes into the buffer.
                    if ((Marshal.ReadInt32(entry, 8) & SE_PRIVILEGE_ENABLED) == 0)
                        continue;
                    var luid = (LUID)Marshal.PtrToStructure(entry, typeof(LUID));
                    // If a name needs more than 64 characters the lookup fails, and that privilege
                    // is skipped, not retried.
                    var nameLength = 64;
                    var name = new StringBuilder(nameLength);
                    if (LookupPrivilegeName(null, ref luid, name, ref nameLength))
                        names.Add(name.ToString());
                }
                return names.ToArray();
            }
            finally
            {
                // Freeing in finally releases the buffer even when the second GetTokenInformation
                // call throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        private bool adjust(IntPtr token, string privilegeName, int attributes)
        {
            if (environment.IsUnixPlatform)
                return false;
            // A null system name looks the privilege up on the local machine. An unknown name
            // fails here, before the token is touched.
            if (!LookupPrivilegeValue(null, privilegeName, out var luid))
            {
                LogWarning("Unknown privilege " + privilegeName);
                return false;
            }
            // disableAllPrivileges is false, so only this one privilege changes. No previous state
            // is requested, hence the zero buffer length and null pointers.
            var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = attributes };
            // Success with ERROR_NOT_ALL_ASSIGNED means the account does not hold the privilege.
            return AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                   && Marshal.GetLastWin32Error() != ERROR_NOT_ALL_ASSIGNED;
        }
    }
}
