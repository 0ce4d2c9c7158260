/*
 * Turns a credential, or a user name with a password, into an impersonation scope. On Windows the
 * name is split at the first backslash into domain and account. IWindowsAuthority logs on, the
 * thread impersonates the token and can get the administrative privileges, and disposing the
 * result undoes this and releases the token. On Unix the credential overload returns with no
 * check, while the name overload verifies the password against the local shadow entry.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services.security.tokenPrivileges;
using welvanix.core.framework.stuff;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace welvanix.core.framework.services.security.impersonation
{
    /// <summary>
    /// Runs the calling thread under a Windows account until the result is disposed. On Unix there is
    /// no Windows logon: a stored credential leaves the thread as it is, a direct user name and
    /// password logon checks the local account's password.
    /// </summary>
    public sealed class ThreadImpersonationService : Service, IThreadImpersonation
    {
        [InjectedService(RunLevel.Load)] private IWindowsAuthority windowsAuthority;
        [InjectedService(RunLevel.Load)] private ITokenPrivileges tokenPrivileges;
        [InjectedService(RunLevel.Load)] private ICertificates certificates;
        [InjectedService(RunLevel.Load)] private IEnvironment environment;

        public IDisposable Impersonate(LoginCredentialData credential, int loginType, bool withAdministrativePrivileges, bool invalidateWrongCredential, bool useLoginCache)
        {
            if (environment.IsUnixPlatform)
                return new EmptyDisposable();
            var userName = string.IsNullOrEmpty(credential.AccountReferenceClaim) ? credential.AccountReferenceId : credential.AccountReferenceClaim + "\\" + credential.AccountReferenceId;
            return Impersonate(userName, credential.Password?.GetPassword(certificates), loginType, withAdministrativePrivileges, invalidateWrongCredential, useLoginCache);
        }

        public IDisposable Impersonate(string userName, string password, int loginType, bool withAdministrativePrivileges, bool invalidateWrongCredential, bool useLoginCache)
        {
            // No Windows logon on Unix: the password of the local account is checked against /etc/shadow and the thread keeps its identity.
            if (environment.IsUnixPlatform)
            {
                var shadow = File.ReadLines("/etc/shadow").Select(line => line.Split(':')).FirstOrDefault(fields => fields[0] == userName.Substring(userName.IndexOf('\\') + 1));
                // crypt hashes the password with the method and salt taken from the stored hash,
                // so the result equals the stored field only for the right password. An unknown
                // user or a null password fails the same way.
                if (shadow == null || password == null || Marshal.PtrToStringAnsi(crypt(password, shadow[1])) != shadow[1])
                    throw new UnauthorizedAccessException("Logon failure: unknown user name or bad password");
                return new EmptyDisposable();
            }
            // With no backslash, separator is -1, so the domain is null and Substring(0) keeps the
            // whole name.
            var separator = userName.IndexOf('\\');
            var token = windowsAuthority.Login(separator < 0 ? null : userName.Substring(0, separator), userName.Substring(separator + 1), password, loginType, invalidateWrongCredential, useLoginCache);
            // IntPtr.Zero means the service's own account: the thread keeps its identity.
            if (token == IntPtr.Zero)
                return new EmptyDisposable();
            // Logout always runs, but CloseHandle runs only when useLoginCache is false.
            Action release = () =>
            {
                windowsAuthority.Logout(token);
                if (!useLoginCache)
                    Win32.CloseHandle(token);
            };
            WindowsImpersonationContext context;
            try
            {
                context = WindowsIdentity.Impersonate(token);
            }
            catch
            {
                // If impersonation fails, the token is released before the exception is rethrown.
                release();
                throw;
            }
            if (withAdministrativePrivileges)
            {
                // Opens the token of the thread, which is now impersonating, so the privileges are
                // enabled on the logged-on account's token and not on the process token.
                using (var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.AdjustPrivileges | TokenAccessLevels.Query))
                {
                    foreach (var privilegeName in TokenPrivilegesService.AdministrativePrivilegeNames)
                        tokenPrivileges.EnableTokenPrivilege(identity.Token, privilegeName);
                }
            }
            // The context and the token now belong to the caller, who ends the impersonation by
            // disposing the result.
            return new Impersonation(context, release);
        }

        /// <summary>
        /// Reached only on Unix, after the platform check.
        /// </summary>
        [DllImport("libcrypt.so.1")]
        private static extern IntPtr crypt(string key, string setting);

        private sealed class Impersonation : IDisposable
        {
            private readonly WindowsImpersonationContext context;
            private readonly Action release;

            public Impersonation(WindowsImpersonationContext context, Action release)
            {
                this.context = context;
                this.release = release;
            }

            public void Dispose()
            {
                // Reverts the thread before releasing the token, so the token stays valid for as
                // long as it is in use.
                context.Undo();
                context.Dispose();
                release();
            }
        }
    }
}
