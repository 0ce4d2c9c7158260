// Stand-in for Microsoft.Web.Administration (IIS management API, not served): an element whose attributes are named values.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElement
    {
        [JsonProperty]
        internal Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>();

        [JsonIgnore]
        public ConfigurationAttributeCollection Attributes => new ConfigurationAttributeCollection(this);

        public virtual object this[string attributeName]
        {
            get => Values.TryGetValue(attributeName, out var value) ? value : null;
            set => Values[attributeName] = value;
        }
    }
}
