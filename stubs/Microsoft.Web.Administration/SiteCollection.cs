// Stand-in for Microsoft.Web.Administration (IIS management API, not served): the sites.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class SiteCollection : List<Site>
    {
        public Site this[string name] => Find(site => string.Equals(site.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Adds a site with one https binding and a root application whose root directory is the physical path.
        /// </summary>
        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash)
        {
            var site = new Site { Name = name, Id = Count == 0 ? 1 : this.Max(s => s.Id) + 1 };
            site.Bindings.Add(bindingInformation, certificateHash, "My");
            var directory = new VirtualDirectory { Path = "/" };
            directory["physicalPath"] = physicalPath;
            var application = new Application { Path = "/" };
            application.VirtualDirectories.Add(directory);
            site.Applications.Add(application);
            Add(site);
            return site;
        }
    }
}
