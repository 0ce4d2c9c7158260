/*
 * Carries one system entry point as plain data: the ids that tie it to a system, site, credential
 * and technology, plus its name, URI, properties and scan configuration.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.data.configuration
{
    public sealed class SystemEntryPointData
    {
        public int Id { get; set; }
        public int SystemId { get; set; }
        public int SiteId { get; set; }
        public int CredentialId { get; set; }
        public int TechnologyId { get; set; }
        public string Name { get; set; }
        public string Uri { get; set; }
        public PropertyData[] Properties { get; set; }
        public ScanConfigurationData ScanConfiguration { get; set; }
    }
}
