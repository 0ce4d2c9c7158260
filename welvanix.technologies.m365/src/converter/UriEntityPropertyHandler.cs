/*
 * Base class for property handlers that need the tenant URI, fixed at construction.
 */
namespace welvanix.technologies.m365.converter;

public abstract class UriEntityPropertyHandler : EntityPropertyHandler
{
    public string TenantUri { get; }

    protected UriEntityPropertyHandler(string tenantUri) => TenantUri = tenantUri;
}
