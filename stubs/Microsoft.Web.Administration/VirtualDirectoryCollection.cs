// Stand-in for Microsoft.Web.Administration (IIS management API, not served): the directories of an application.
using System.Collections.Generic;

namespace Microsoft.Web.Administration
{
    public sealed class VirtualDirectoryCollection : List<VirtualDirectory>
    {
        public VirtualDirectory this[string path] => Find(directory => directory.Path == path);
    }
}
