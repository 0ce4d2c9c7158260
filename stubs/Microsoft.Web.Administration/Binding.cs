// Stand-in for Microsoft.Web.Administration (IIS management API, not served): one binding, "address:port:host".
using System.Net;
using Newtonsoft.Json;

namespace Microsoft.Web.Administration
{
    public sealed class Binding
    {
        public string Protocol { get; set; }

        public string BindingInformation { get; set; }

        public byte[] CertificateHash { get; set; }

        public string CertificateStoreName { get; set; }

        [JsonIgnore]
        public IPEndPoint EndPoint
        {
            get
            {
                var parts = BindingInformation?.Split(':');
                if (parts == null || parts.Length < 2 || !int.TryParse(parts[1], out var port))
                    return null;
                return new IPEndPoint(parts[0] == "*" || parts[0] == string.Empty ? IPAddress.Any : IPAddress.Parse(parts[0]), port);
            }
        }
    }
}
