/*
 * Key strings for license scopes. The string for SystemFingerPrint is machineDescription, not the
 * member's own name.
 */
namespace welvanix.core.framework.constants.licenses
{
  public static class LicenseScopeNames
  {
    public const string HostName = "hostName";
    public const string SystemFingerPrint = "machineDescription";
    public const string ActiveDirectoryDomain = "adDomain";
  }
}
