/*
 * Derives an identifier for the host by hashing the upper-cased host name, a "|" separator and the
 * platform's machine id, and checks a given value against it. Nothing is cached: each call rereads
 * the machine id and hashes again.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace welvanix.core.framework.services.security.systemFingerPrint
{
    /// <summary>
    /// The fingerprint is the Base64 SHA-256 hash of the host name and the machine id (Windows
    /// MachineGuid, Unix /etc/machine-id).
    /// </summary>
    public sealed class SystemFingerPrintService : Service, ISystemFingerPrint
    {
        [InjectedService(RunLevel.Load)] private IEnvironment environment;

        public string GetSystemFingerPrint()
        {
            using (var sha256 = SHA256.Create())
            {
                // Upper-casing means "web01" and "WEB01" with the same machine id give the same
                // result. The 32 hash bytes always encode to a 44-character Base64 string.
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(environment.HostName.ToUpperInvariant() + "|" + getMachineId())));
            }
        }

        public bool VerifySystemFingerPrint(string fingerPrint)
        {
            // Ordinal comparison, because Base64 is case-sensitive. A null argument never matches,
            // since the computed value is never null.
            return string.Equals(fingerPrint, GetSystemFingerPrint(), StringComparison.Ordinal);
        }

        private string getMachineId()
        {
            if (environment.IsUnixPlatform)
                return File.ReadAllText("/etc/machine-id").Trim();
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var cryptography = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                return (string)cryptography.GetValue("MachineGuid");
            }
        }
    }
}
