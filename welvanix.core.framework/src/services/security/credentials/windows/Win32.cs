/*
 * Declares P/Invoke signatures for the Windows credential manager and credential UI functions in
 * Advapi32, credui and ole32, along with the native structures, return codes and flag sets they
 * exchange. Reading and enumerating credentials hand back memory owned by the system.
 * CriticalCredentialHandle takes ownership of such a pointer: its release calls CredFree, and
 * GetCredential copies the native CREDENTIAL into a managed struct while the handle is still
 * valid.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace welvanix.core.framework.services.security.credentials.windows
{
  internal static class Win32
  {
    /// <summary>
    /// Character limits for sizing the StringBuilder buffers and the matching max-length arguments
    /// of the prompt calls.
    /// </summary>
    public const int CREDUI_MAX_USERNAME_LENGTH = 513;
    public const int CREDUI_MAX_PASSWORD_LENGTH = 256;
    public const int CREDUI_MAX_MESSAGE_LENGTH = 32767;
    public const int CREDUI_MAX_CAPTION_LENGTH = 128;

    /// <summary>
    /// On success, CredentialPtr points to a native CREDENTIAL that must be released exactly once
    /// with CredFree, for example by wrapping it in CriticalCredentialHandle. reservedFlag must be
    /// zero.
    /// </summary>
    [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr CredentialPtr);

    /// <summary>
    /// Creates or overwrites the credential identified by TargetName and Type. The blob memory
    /// referenced by the struct remains the caller's to free.
    /// </summary>
    [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] UInt32 flags);

    [DllImport("Advapi32.dll", SetLastError = true)]
    internal static extern bool CredFree([In] IntPtr cred);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode)]
    internal static extern bool CredDelete(string target, CredentialType type, int flags);

    /// <summary>
    /// On success, pCredentials points to an array of count pointers to CREDENTIAL structs. The
    /// whole array is released by one CredFree on pCredentials, not by one call per element.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CredEnumerateW(string filter, int flag, out UInt32 count, out IntPtr pCredentials);

    /// <summary>
    /// Strings go through Unicode marshaling, like the Unicode imports around it and the
    /// CREDUI_INFO struct.
    /// </summary>
    [DllImport("credui.dll", EntryPoint = "CredUIPromptForCredentialsW", CharSet = CharSet.Unicode)]
    internal static extern CredUIReturnCodes CredUIPromptForCredentials(ref CREDUI_INFO uiInfo, string targetName, IntPtr reserved1, int iError, StringBuilder userName, int maxUserName, StringBuilder password, int maxPassword, [MarshalAs(UnmanagedType.Bool)] ref bool pfSave, int flags);

    /// <summary>
    /// refOutAuthBuffer receives memory allocated by the system, which must be freed with
    /// CoTaskMemFree after it is unpacked. authPackage is passed in and returned.
    /// </summary>
    [DllImport("credui.dll", CharSet = CharSet.Unicode)]
    internal static extern CredUIReturnCodes CredUIPromptForWindowsCredentials(ref CREDUI_INFO uiInfo, int authError, ref uint authPackage, IntPtr InAuthBuffer, UInt32 InAuthBufferSize, out IntPtr refOutAuthBuffer, out UInt32 refOutAuthBufferSize, ref bool fSave, int flags);

    [DllImport("ole32.dll")]
    internal static extern void CoTaskMemFree(IntPtr ptr);

    /// <summary>
    /// cbSize must be set to Marshal.SizeOf of this struct before it is passed to either prompt
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CREDUI_INFO
    {
      public int cbSize;
      public IntPtr hwndParent;
      public string pszMessageText;
      public string pszCaptionText;
      public IntPtr hbmBanner;
    }

    /// <summary>
    /// Called with a zero pPackedCredentials, it reports the required size in pcbPackedCredentials.
    /// Allocate that many bytes and then call it again.
    /// </summary>
    [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CredPackAuthenticationBuffer(int dwFlags, StringBuilder pszUserName, StringBuilder pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);

    [DllImport("credui.dll", CharSet = CharSet.Auto)]
    internal static extern bool CredUnPackAuthenticationBuffer(int dwFlags, IntPtr pAuthBuffer, uint cbAuthBuffer, StringBuilder pszUserName, ref int pcchMaxUserName, StringBuilder pszDomainName, ref int pcchMaxDomainame, StringBuilder pszPassword, ref int pcchMaxPassword);

    #region From CredentialManagement.Win32

    /// <summary>
    /// Win32 error codes to compare with Marshal.GetLastWin32Error after a failed call. The smart
    /// card members are negative because their values have the high bit set in a signed int.
    /// </summary>
    internal enum CREDErrorCodes
    {
      NO_ERROR = 0,
      ERROR_NOT_FOUND = 1168,
      ERROR_NO_SUCH_LOGON_SESSION = 1312,
      ERROR_INVALID_PARAMETER = 87,
      ERROR_INVALID_FLAGS = 1004,
      ERROR_BAD_USERNAME = 2202,
      SCARD_E_NO_READERS_AVAILABLE = -2146435026,
      SCARD_E_NO_SMARTCARD = -2146435060,
      SCARD_W_REMOVED_CARD = -2146434967,
      SCARD_W_WRONG_CHV = -2146434965,
    }

    /// <summary>
    /// Returned directly by both prompt imports rather than through the last error. ERROR_CANCELLED
    /// means the dialog was dismissed.
    /// </summary>
    internal enum CredUIReturnCodes
    {
      NO_ERROR = 0,
      ERROR_CANCELLED = 1223,
      ERROR_NO_SUCH_LOGON_SESSION = 1312,
      ERROR_NOT_FOUND = 1168,
      ERROR_INVALID_ACCOUNT_NAME = 1315,
      ERROR_INSUFFICIENT_BUFFER = 122,
      ERROR_BAD_ARGUMENTS = 160,
      ERROR_INVALID_PARAMETER = 87,
      ERROR_INVALID_FLAGS = 1004
    }

    /// <summary>
    /// Flags for CredUIPromptForWindowsCredentials. Combine them with bitwise OR and cast the
    /// result to int for the flags argument.
    /// </summary>
    [Flags]
    internal enum WINVISTA_CREDUI_FLAGS
    {
      CREDUIWIN_GENERIC = 0x00001,
      CREDUIWIN_CHECKBOX = 0x00002,
      CREDUIWIN_AUTHPACKAGE_ONLY = 0x00010,
      CREDUIWIN_IN_CRED_ONLY = 0x00020,
      CREDUIWIN_ENUMERATE_ADMINS = 0x00100,
      CREDUIWIN_ENUMERATE_CURRENT_USER = 0x00200,
      CREDUIWIN_SECURE_PROMPT = 0x01000,
      CREDUIWIN_PACK_32_WOW = 0x10000000,
    }

    [Flags]
    internal enum WINXP_CREDUI_FLAGS
    {
      INCORRECT_PASSWORD = 0x00001,
      DO_NOT_PERSIST = 0x00002,
      REQUEST_ADMINISTRATOR = 0x00004,
      EXCLUDE_CERTIFICATES = 0x00008,
      REQUIRE_CERTIFICATE = 0x00010,
      SHOW_SAVE_CHECK_BOX = 0x00040,
      ALWAYS_SHOW_UI = 0x00080,
      REQUIRE_SMARTCARD = 0x00100,
      PASSWORD_ONLY_OK = 0x00200,
      VALIDATE_USERNAME = 0x00400,
      COMPLETE_USERNAME = 0x00800,
      PERSIST = 0x01000,
      SERVER_CREDENTIAL = 0x04000,
      EXPECT_CONFIRMATION = 0x20000,
      GENERIC_CREDENTIALS = 0x40000,
      USERNAME_TARGET_CREDENTIALS = 0x80000,
      KEEP_USERNAME = 0x100000,
    }

    /// <summary>
    /// Field order and sizes must match the native CREDENTIAL. LastWritten holds the 64-bit file
    /// time, and CredentialBlob points to CredentialBlobSize bytes.
    /// </summary>
    internal struct CREDENTIAL
    {
      public Int32 Flags;
      public Int32 Type;
      [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
      [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
      public Int64 LastWritten;
      public Int32 CredentialBlobSize;
      public IntPtr CredentialBlob;
      public Int32 Persist;
      public Int32 AttributeCount;
      public IntPtr Attributes;
      [MarshalAs(UnmanagedType.LPWStr)] public string TargetAlias;
      [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
    }

    /// <summary>
    /// A handle value of zero or minus one counts as invalid. The runtime calls ReleaseHandle once,
    /// when the handle is disposed or finalized.
    /// </summary>
    internal sealed class CriticalCredentialHandle : CriticalHandleZeroOrMinusOneIsInvalid
    {
      internal CriticalCredentialHandle(IntPtr preexistingHandle)
      {
        SetHandle(preexistingHandle);
      }

      internal CREDENTIAL GetCredential()
      {
        if (!IsInvalid)
        {
          // The strings are copied into managed strings, but CredentialBlob and Attributes remain
          // pointers into the native block, so read them before the handle is released.
          var ret = (CREDENTIAL) Marshal.PtrToStructure(handle, typeof(CREDENTIAL));
          return ret;
        }

        throw new InvalidOperationException("Invalid CriticalHandle!");
      }

      override protected bool ReleaseHandle()
      {
        if (!IsInvalid)
        {
          CredFree(handle);
          SetHandleAsInvalid();
          return true;
        }

        return false;
      }
    }

    #endregion From CredentialManagement.Win32
  }
}
