// Stand-in for Microsoft.Web.Administration (IIS management API, not served): attribute access by name.
namespace Microsoft.Web.Administration
{
    public sealed class ConfigurationAttributeCollection
    {
        private readonly ConfigurationElement element;

        internal ConfigurationAttributeCollection(ConfigurationElement element) => this.element = element;

        public ConfigurationAttribute this[string name] => new ConfigurationAttribute(element, name);
    }
}
