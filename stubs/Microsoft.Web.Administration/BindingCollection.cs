// Stand-in for Microsoft.Web.Administration (IIS management API, not served): the bindings of a site.
using System.Collections.Generic;

namespace Microsoft.Web.Administration
{
    public sealed class BindingCollection : List<Binding>
    {
        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            var binding = new Binding { Protocol = "https", BindingInformation = bindingInformation, CertificateHash = certificateHash, CertificateStoreName = certificateStoreName };
            Add(binding);
            return binding;
        }
    }
}
