/*
 * Gives framework services fixed string names, so code that registers a service and code that
 * looks it up by name can share one constant. Six names share the storage segment, and the other
 * three sit directly under the services prefix.
 */
namespace welvanix.core.framework
{
  public static class FrameworkServiceNames
  {
    public const string LicenseStorageServiceName = "welvanix.services.storage.license";
    public const string ConfigurationStorageServiceName = "welvanix.services.storage.configuration";
    public const string UniqueIdBlockProviderServiceName = "welvanix.services.storage.uniqueIdBlock";
    public const string CredentialStorageServiceName = "welvanix.services.storage.credential";
    public const string ClaimStorageServiceName = "welvanix.services.storage.claim";
    public const string ScriptStorageServiceName = "welvanix.services.storage.scripting";

    public const string SystemHealthManagerServiceName = "welvanix.services.healthManager";
    public const string CredentialCheckServiceName = "welvanix.services.credentialCheck";
    public const string StoragePropertiesServiceName = "welvanix.services.storageProperties";
  }
}
