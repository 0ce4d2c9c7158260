// ReSharper disable InconsistentNaming (module.def)
namespace welvanix.core.framework.constants
{
  /// <summary>
  /// Role names are slash-separated paths. The three management roles nest under /configuration,
  /// while logging is a separate top-level path.
  /// </summary>
  public static class CoreUserRoles
  {
    public const string Configuration = "/configuration";
    public const string UserManagement = "/configuration/userManagement";
    public const string TaskAgentManagement = "/configuration/taskAgentManagement";
    public const string CredentialManagement = "/configuration/credentialManagement";
    public const string Logging = "/logging";
  }
}
