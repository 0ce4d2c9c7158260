// Stand-in for Microsoft.Web.Administration (IIS management API, not served): the application pools.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.Administration
{
    public sealed class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool this[string name] => Find(pool => string.Equals(pool.Name, name, StringComparison.OrdinalIgnoreCase));

        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool { Name = name };
            Add(pool);
            return pool;
        }
    }
}
