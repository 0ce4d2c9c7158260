// Stand-in for Microsoft.Web.Administration (IIS management API, not served): the applications of a site.
using System.Collections.Generic;

namespace Microsoft.Web.Administration
{
    public sealed class ApplicationCollection : List<Application>
    {
        public Application this[string path] => Find(application => application.Path == path);
    }
}
