/*
 * Reads the local accounts of one server and hands each account to a caller-supplied converter, so
 * it never builds account objects itself. On Windows, users and groups come from NetAPI
 * enumerations that netEnum pages through and frees, each group's own SID comes from
 * LookupAccountName, and privilege holders come from an LSA policy handle that is opened on first
 * use and kept until Dispose. Off Windows, the constructor accepts only the local host, accounts
 * are parsed from the account files, and privilege reads are always empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using welvanix.technologies.core.delegates;

namespace welvanix.technologies.fileSystem.services
{
    /// <summary>
    /// Connection to one server's accounts: on Windows its local users, groups and privilege holders
    /// through NetAPI and LSA; elsewhere the host's own accounts from /etc/passwd and /etc/group, with
    /// the Unix user and group SIDs S-1-22-1-uid and S-1-22-2-gid, and no privileges.
    /// </summary>
    public sealed class NativeLocalSecurityAuthority : IDisposable
    {
        /// <summary>
        /// Filter value passed to NetUserEnum so that it returns normal user accounts.
        /// </summary>
        private const int FilterNormalAccount = 2;
        /// <summary>
        /// Passed as the preferred maximum length, so each NetAPI call allocates whatever size it
        /// needs.
        /// </summary>
        private const int MaxPreferredLength = -1;
        /// <summary>
        /// Status codes that ReadPrivilege maps to an empty result instead of an exception.
        /// </summary>
        private const uint StatusNoMoreEntries = 0x8000001A;
        private const uint StatusObjectNameNotFound = 0xC0000034;
        /// <summary>
        /// Access rights requested when the LSA policy handle is opened.
        /// </summary>
        private const int PolicyViewLocalInformation = 0x1, PolicyLookupNames = 0x800;

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private readonly Action<string> logDebug, logWarning, logError;
        /// <summary>
        /// Zero means the handle is not open. ReadPrivilege opens it lazily and Dispose closes it.
        /// </summary>
        private IntPtr policyHandle;

        public NativeLocalSecurityAuthority(string serverName, Action<string> logDebug, Action<string> logWarning, Action<string> logError)
        {
            ServerName = serverName;
            this.logDebug = logDebug;
            this.logWarning = logWarning;
            this.logError = logError;

            // Without NetAPI only the host itself can be read; any other server is not reachable.
            if (!IsWindows && !isLocalHost(serverName))
                throw new Win32Exception(53, $"The network path was not found: {serverName}");
        }

        public string ServerName { get; }

        public T[] GetLocalUsers<T>(LocalUserConverter<T> resultConverter)
        {
            if (!IsWindows)
                return readUnixFile("/etc/passwd").Select(f => resultConverter(f[0], f.Length > 4 ? f[4] : string.Empty, "S-1-22-1-" + f[2])).ToArray();

            // Level 23 returns the name, comment and SID pointer in each record, so no separate
            // lookup is needed.
            return netEnum<UserInfo23, T>((out IntPtr buffer, out int read, out int total, ref int resume) =>
                    NetUserEnum(ServerName, 23, FilterNormalAccount, out buffer, MaxPreferredLength, out read, out total, ref resume),
                user => resultConverter(user.Name, user.Comment, new SecurityIdentifier(user.Sid).Value));
        }

        public T[] GetLocalGroups<T>(LocalGroupConverter<T> resultConverter)
        {
            if (!IsWindows)
            {
                var users = readUnixFile("/etc/passwd");
                // A user belongs to a group when its primary gid, the fourth passwd field, equals
                // the group's gid, or when its name is in the group's comma-separated list. For
                // example, dev:x:50:svc holds svc and every user whose gid is 50; the members come
                // back as uid SIDs.
                return readUnixFile("/etc/group")
                    .Select(g => resultConverter(g[0], string.Empty, "S-1-22-2-" + g[2],
                        users.Where(u => u[3] == g[2] || g.Length > 3 && g[3].Split(',').Contains(u[0])).Select(u => "S-1-22-1-" + u[2]).ToArray()))
                    .ToArray();
            }

            // Each group costs one LookupAccountName call and one member enumeration. A group
            // whose SID lookup fails is still returned, with a null SID.
            return netEnum<LocalGroupInfo1, T>((out IntPtr buffer, out int read, out int total, ref int resume) =>
                    NetLocalGroupEnum(ServerName, 1, out buffer, MaxPreferredLength, out read, out total, ref resume),
                group => resultConverter(group.Name, group.Comment, lookupSid(group.Name), getMembers(group.Name)));
        }

        /// <summary>
        /// Returns the SIDs that hold the privilege or logon right.
        /// </summary>
        public SecurityIdentifier[] ReadPrivilege(string privilege)
        {
            if (!IsWindows)
                return Array.Empty<SecurityIdentifier>();

            if (policyHandle == IntPtr.Zero)
                checkStatus(LsaOpenPolicy(new[] { toLsaString(ServerName) }, new LsaObjectAttributes(), PolicyViewLocalInformation | PolicyLookupNames, out policyHandle));

            uint status = LsaEnumerateAccountsWithUserRight(policyHandle, new[] { toLsaString(privilege) }, out var buffer, out var count);
            // A right that nobody holds, or an unknown right name, gives an empty array. Any other
            // failure throws through checkStatus.
            if (status == StatusNoMoreEntries || status == StatusObjectNameNotFound)
                return Array.Empty<SecurityIdentifier>();
            checkStatus(status);

            try
            {
                // The buffer holds count SID pointers placed one pointer-width apart. Each one is
                // read into a SecurityIdentifier before the buffer is freed in finally.
                return Enumerable.Range(0, count).Select(i => new SecurityIdentifier(Marshal.ReadIntPtr(buffer, i * IntPtr.Size))).ToArray();
            }
            finally
            {
                LsaFreeMemory(buffer);
            }
        }

        public void Dispose()
        {
            // Resetting the handle to zero makes later calls do nothing; a later ReadPrivilege
            // opens a new handle.
            if (policyHandle != IntPtr.Zero)
                LsaClose(policyHandle);
            policyHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Level 0 returns only member SIDs, which are converted to their string form.
        /// </summary>
        private string[] getMembers(string groupName) =>
            netEnum<LocalGroupMembersInfo0, string>((out IntPtr buffer, out int read, out int total, ref int resume) =>
                    NetLocalGroupGetMembers(ServerName, groupName, 0, out buffer, MaxPreferredLength, out read, out total, ref resume),
                member => new SecurityIdentifier(member.Sid).Value);

        private string lookupSid(string accountName)
        {
            int sidLength = 0, domainLength = 0;
            // This first call, with null buffers, only reports the SID and domain sizes that are
            // needed, so its result is ignored.
            LookupAccountName(ServerName, accountName, null, ref sidLength, null, ref domainLength, out _);
            var sid = new byte[sidLength];
            var domain = new char[domainLength];
            // When the second call fails, the last Win32 error is logged as a warning and the
            // group's SID becomes null.
            if (!LookupAccountName(ServerName, accountName, sid, ref sidLength, domain, ref domainLength, out _))
            {
                logWarning?.Invoke($"No SID of {accountName} on {ServerName}: {Marshal.GetLastWin32Error()}");
                return null;
            }

            return new SecurityIdentifier(sid, 0).Value;
        }

        private delegate int NetEnumCall(out IntPtr buffer, out int entriesRead, out int totalEntries, ref int resumeHandle);

        /// <summary>
        /// Calls the enumeration again with the updated resume handle for as long as it returns
        /// 234, adding every batch in order. Any status other than 0 or 234 is logged and thrown.
        /// </summary>
        private TResult[] netEnum<TInfo, TResult>(NetEnumCall call, Func<TInfo, TResult> convert)
        {
            var result = new List<TResult>();
            int resume = 0, status;
            do
            {
                status = call(out var buffer, out var read, out _, ref resume);
                if (status != 0 && status != 234)
                {
                    logError?.Invoke($"Reading accounts of {ServerName} failed: {status}");
                    throw new Win32Exception(status);
                }

                try
                {
                    // Record i sits at buffer + i * SizeOf<TInfo>, so each native struct must
                    // match the API's record layout exactly.
                    result.AddRange(Enumerable.Range(0, read).Select(i => convert(Marshal.PtrToStructure<TInfo>(buffer + i * Marshal.SizeOf<TInfo>()))));
                }
                finally
                {
                    // The buffer is freed even when a converter throws.
                    NetApiBufferFree(buffer);
                }
            } while (status == 234);

            logDebug?.Invoke($"{result.Count} {typeof(TInfo).Name} read from {ServerName}");
            return result.ToArray();
        }

        private static void checkStatus(uint status)
        {
            // LSA returns NTSTATUS values, which are converted so that Win32Exception carries a
            // Win32 code.
            if (status != 0)
                throw new Win32Exception(LsaNtStatusToWinError(status));
        }

        private static bool isLocalHost(string serverName) =>
            string.IsNullOrEmpty(serverName) || serverName == "." || serverName.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) || serverName.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);

        private static string[][] readUnixFile(string path) =>
            File.ReadAllLines(path).Where(line => line.Length > 0 && line[0] != '#').Select(line => line.Split(':')).Where(fields => fields.Length > 3).ToArray();

        private static LsaUnicodeString toLsaString(string value) =>
            new LsaUnicodeString { Buffer = value, Length = (ushort)((value?.Length ?? 0) * 2), MaximumLength = (ushort)(((value?.Length ?? 0) + 1) * 2) };

        #region Native
        /// <summary>
        /// Field order and types must match the native level-23 record, since netEnum reads records
        /// by offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct UserInfo23
        {
            public string Name;
            public string FullName;
            public string Comment;
            public int Flags;
            public IntPtr Sid;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LocalGroupInfo1
        {
            public string Name;
            public string Comment;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LocalGroupMembersInfo0
        {
            public IntPtr Sid;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LsaUnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public string Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private sealed class LsaObjectAttributes
        {
            /// <summary>
            /// Length must carry the structure size; every other field stays zero when the policy
            /// is opened.
            /// </summary>
            public int Length = Marshal.SizeOf<LsaObjectAttributes>();
            public IntPtr RootDirectory, ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor, SecurityQualityOfService;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserEnum(string serverName, int level, int filter, out IntPtr buffer, int prefMaxLength, out int entriesRead, out int totalEntries, ref int resumeHandle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupEnum(string serverName, int level, out IntPtr buffer, int prefMaxLength, out int entriesRead, out int totalEntries, ref int resumeHandle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupGetMembers(string serverName, string localGroupName, int level, out IntPtr buffer, int prefMaxLength, out int entriesRead, out int totalEntries, ref int resumeHandle);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountName(string systemName, string accountName, byte[] sid, ref int sidLength, char[] domainName, ref int domainNameLength, out int use);

        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(LsaUnicodeString[] systemName, LsaObjectAttributes objectAttributes, int desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaEnumerateAccountsWithUserRight(IntPtr policyHandle, LsaUnicodeString[] userRight, out IntPtr buffer, out int countReturned);

        [DllImport("advapi32.dll")]
        private static extern uint LsaFreeMemory(IntPtr buffer);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);
        #endregion
    }
}
