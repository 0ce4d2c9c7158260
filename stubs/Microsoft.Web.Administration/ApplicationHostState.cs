// Stand-in for Microsoft.Web.Administration (IIS management API, not served): the stored content of applicationHost.
using System.Collections.Generic;

namespace Microsoft.Web.Administration
{
    internal sealed class ApplicationHostState
    {
        public ApplicationPoolCollection ApplicationPools { get; set; } = new ApplicationPoolCollection();

        public SiteCollection Sites { get; set; } = new SiteCollection();

        public Dictionary<string, ConfigurationSection> Sections { get; set; } = new Dictionary<string, ConfigurationSection>();
    }
}
