/*
 * Stores each password in the Windows credential store as a generic credential, with a target name
 * built from a fixed prefix and the user name, through native calls wrapped by Win32. Reading
 * copies the credential blob back into a string, writing copies the password into unmanaged memory
 * for the length of the call, and deleting removes the target.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;

namespace welvanix.core.framework.services.security.credentials.windows
{
    /// <summary>
    /// Credential Manager Service Windows implementation.
    /// See http://msdn.microsoft.com/en-us/library/6yfas8k8.aspx
    /// </summary>
    public class WindowsCredentialManagerService : CredentialManagerService
    {
        private const string TargetPrefix = "$$credentials";

        private static readonly SecurityPermission unmanagedCodePermission = new SecurityPermission(
            SecurityPermissionFlag.UnmanagedCode);

        /// <summary>
        /// Read Password. Should be used only on secured machine.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <returns>Password string</returns>
        public override string GetUserPassword(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName");
            }

            try
            {
                // The unmanaged code permission is demanded before each native credential call in
                // this class.
                unmanagedCodePermission.Demand();

                // Read the credential.
                IntPtr nCredPtr;
                var read = Win32.CredRead(getUserTarget(userName), CredentialType.Generic, 0, out nCredPtr);
                // The error code is read straight after CredRead, before any other call can
                // replace it.
                var lastError = Marshal.GetLastWin32Error();

                if (!read)
                {
                    throw new System.ComponentModel.Win32Exception(lastError, "Failed to read password. Credential does not exist or access denied.");
                }

                using (var critCred = new Win32.CriticalCredentialHandle(nCredPtr))
                {
                    // Read the credential blob, ie. the password. 
                    var cred = critCred.GetCredential();
                    if (cred.CredentialBlobSize > 0)
                    {
                        // The blob size is in bytes and the text is UTF-16, so the size is halved
                        // to get the character count; a 10-byte blob gives 5 characters.
                        return Marshal.PtrToStringUni(cred.CredentialBlob, cred.CredentialBlobSize / sizeof(char));
                    }
                }
                // An empty blob gives null rather than an empty string.
                return null;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Win32 errors reach the caller; this catch must come before the general one
                // below, which would otherwise swallow them.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is written to the console and reported as null.
                Console.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// Write Password. Should be used only on secured machine.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="password">Password string</param>
        public override void SetUserPassword(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName");
            }

            if (password == null)
            {
                throw new ArgumentException("password");
            }

            unmanagedCodePermission.Demand();

            // Length counts characters; the stored blob takes twice as many bytes.
            if (password.Length > 512)
            {
                throw new ArgumentOutOfRangeException("password", "The password has exceeded 512 bytes.");
            }

            // Encoded only to get the UTF-16 byte length; for "abc" that is 6.
            var byteArray = Encoding.Unicode.GetBytes(password);
            var passwordBlob = IntPtr.Zero;

            try
            {
                // The password is copied to unmanaged memory as UTF-16, and the finally block
                // frees it even when CredWrite fails.
                passwordBlob = Marshal.StringToCoTaskMemUni(password);

                // Written as a generic credential, the same type CredRead and CredDelete use, and
                // persisted for the local computer.
                Win32.CREDENTIAL cred = new Win32.CREDENTIAL
                {
                    TargetName = getUserTarget(userName),
                    UserName = userName,
                    CredentialBlob = passwordBlob,
                    CredentialBlobSize = byteArray.Length,
                    Comment = null,
                    Type = (int)CredentialType.Generic,
                    Persist = (int)PersistanceType.LocalComputer
                };
                if (!Win32.CredWrite(ref cred, 0))
                {
                    throw new Exception(string.Format("Failed to update password for user {0}. ErrorCode = {1}", userName, Marshal.GetLastWin32Error()));
                }
            }
            finally
            {
                if (passwordBlob != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(passwordBlob);
                }
            }
        }

        /// <summary>
        /// Delete Password. Should be used only on secured machine.
        /// </summary>
        /// <param name="userName">User name</param>
        public override void DeleteUserPassword(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName");
            }

            unmanagedCodePermission.Demand();

            if (!Win32.CredDelete(getUserTarget(userName), CredentialType.Generic, 0))
            {
                var lastError = Marshal.GetLastWin32Error();
                // A failed delete raises an exception only when an error code is set; with code 0
                // the failure is ignored.
                if (lastError > 0)
                {
                    throw new Exception(String.Format("Failed to delete credential for user {0}. ErrorCode = {1}",
                                                    userName, Marshal.GetLastWin32Error()));
                }
            }
        }

        private string getUserTarget(string userName)
        {
            // For example, user1 maps to the target $$credentials#user1.
            return TargetPrefix + @"#" + userName;
        }
    }
}
