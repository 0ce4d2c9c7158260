/*
 * Converts a domain name given in NetBIOS or fully qualified form into either of the two forms.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    public interface IDomainNameTranslation : IFeature
    {
        string GetFullQualifiedDomainName(string netBiosOrFullQualifiedDomainName);
        string GetNetBiosDomainName(string netBiosOrFullQualifiedDomainName);
    }
}
