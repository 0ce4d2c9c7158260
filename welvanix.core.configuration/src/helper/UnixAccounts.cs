using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace welvanix.core.configuration.helper
{
    /// <summary>
    /// The local accounts and groups of a Unix host, where Mono can neither map account names nor reach the WinNT
    /// directory: names qualified with this host (or unqualified) are looked up with getent, groups are created with
    /// groupadd and members added with gpasswd.
    /// </summary>
    public static class UnixAccounts
    {
        public static bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;

        /// <exception cref="IdentityNotMappedException">No local user or group of that name.</exception>
        public static void TestExistence(string accountName)
        {
            var parts = accountName.Split('\\');
            var isLocal = parts.Length == 1 || parts[0].Length == 0 || parts[0] == "." || parts[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            if (!isLocal || parts.Length > 2 || (run("getent", "passwd", parts.Last()) == null && run("getent", "group", parts.Last()) == null))
                throw new IdentityNotMappedException("Cannot map account name: " + accountName);
        }

        public static string[] GetGroupMembers(string groupName) =>
            run("getent", "group", groupName)?.Trim().Split(':').Last().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];

        public static void AddGroup(string groupName) => runChecked("groupadd", groupName);

        public static void AddGroupMember(string groupName, string userName) => runChecked("gpasswd", "-a", userName, groupName);

        private static void runChecked(string fileName, params string[] arguments)
        {
            if (run(fileName, arguments) == null)
                throw new InvalidOperationException(fileName + " " + string.Join(" ", arguments) + " failed.");
        }

        /// <summary>
        /// Returns the output, or null when the command fails.
        /// </summary>
        private static string run(string fileName, params string[] arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, string.Join(" ", arguments.Select(a => "\"" + a.Replace("\"", string.Empty) + "\"")))
                   {
                       UseShellExecute = false,
                       RedirectStandardOutput = true,
                       RedirectStandardError = true
                   }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? output : null;
            }
        }
    }
}
