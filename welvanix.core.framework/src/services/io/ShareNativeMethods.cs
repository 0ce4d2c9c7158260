/*
 * Declares the netapi32 and advapi32 entry points that FileSystemService uses to list disk shares
 * and read a share's security descriptor, along with the level 502 record they fill.
 */
using System;
using System.Runtime.InteropServices;

namespace welvanix.core.framework.services.io
{
    /// <summary>
    /// netapi32 calls that list the shares of a Windows file server and read their security.
    /// </summary>
    internal static class ShareNativeMethods
    {
        internal const int ShareInfoLevel = 502;
        internal const uint DiskShareType = 0;

        /// <summary>
        /// Field order and types must follow the native level 502 share record, because
        /// Marshal.PtrToStructure reads it in sequence; strings are Unicode pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct ShareInfo502
        {
            public string NetName;
            public uint ShareType;
            public string Remark;
            public uint Permissions;
            public int MaxUses;
            public uint CurrentUses;
            public string Path;
            public string Password;
            public uint Reserved;
            public IntPtr SecurityDescriptor;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareEnum(string serverName, int level, out IntPtr buffer, int preferredMaximumLength, out int entriesRead, out int totalEntries, IntPtr resumeHandle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareGetInfo(string serverName, string netName, int level, out IntPtr buffer);

        /// <summary>
        /// Each buffer returned by NetShareEnum or NetShareGetInfo is released here once.
        /// </summary>
        [DllImport("netapi32.dll")]
        internal static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("advapi32.dll")]
        internal static extern int GetSecurityDescriptorLength(IntPtr securityDescriptor);
    }
}
