// Stand-in for Microsoft.Web.Administration (IIS management API, not served): a section of applicationHost
// configuration; unset attributes read as their schema defaults, flag names are stored as their numbers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ConfigurationSection : ConfigurationElement
    {
        private static readonly Dictionary<string, object> Defaults = new Dictionary<string, object> { { "enabled", false }, { "sslFlags", 0 } };
        private static readonly Dictionary<string, int> SslFlags = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "None", 0 }, { "Ssl", 8 }, { "SslNegotiateCert", 32 }, { "SslRequireCert", 64 }, { "SslMapCert", 128 }, { "Ssl128", 256 }
        };

        public override object this[string attributeName]
        {
            get => base[attributeName] ?? (Defaults.TryGetValue(attributeName, out var value) ? value : null);
            set => base[attributeName] = attributeName == "sslFlags" && value is string names
                ? names.Split(',').Sum(name => SslFlags[name.Trim()])
                : value;
        }
    }
}
