using System;
using System.Runtime.InteropServices;
using System.Security;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///     Provides extension methods for the <see cref="SecureString"/> class.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static class SecureStringExtension
    {
        /// <summary>
        ///     converts a <see cref="string"/> into a <see cref="SecureString"/>.
        /// </summary>
        /// 
        /// <param name="plainString">
        ///     The string to convert.
        /// </param>
        /// 
        /// <returns>
        ///     The converted <see cref="SecureString"/>.
        /// </returns>
        public static SecureString ToSecureString(this string plainString)
        {
            // A null or empty input returns a new SecureString that is not made read-only, unlike
            // the non-empty case.
            if (string.IsNullOrEmpty(plainString))
                return new SecureString();

            var secureStr = new SecureString();
            foreach (var ch in plainString)
                secureStr.AppendChar(ch);
            // After this the instance cannot be appended to or changed.
            secureStr.MakeReadOnly();
            return secureStr;            
        }

        /// <summary>
        ///     converts a <see cref="SecureString"/> into a <see cref="string"/>.
        /// </summary>
        /// 
        /// <param name="secureString">
        ///     The <see cref="SecureString"/> to convert.
        /// </param>
        /// 
        /// <returns>
        ///     The converted string.
        /// </returns>
        public static string ToUnsecureString(this SecureString secureString)
        {
            // The pointer is declared outside the try so the finally block can see whether
            // allocation happened.
            IntPtr unmanagedString = IntPtr.Zero;
            // Both null and zero length give string.Empty without any unmanaged allocation.
            if (secureString == null || secureString.Length == 0)
                return string.Empty;
            try
            {
                // The BSTR is an unmanaged copy that must be released in finally.
                unmanagedString = Marshal.SecureStringToBSTR(secureString);
                return Marshal.PtrToStringBSTR(unmanagedString);
            }
            finally
            {
                // ZeroFreeBSTR overwrites the buffer with zeros before freeing it.
                if (unmanagedString != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(unmanagedString);
            }
        }
    }
}
