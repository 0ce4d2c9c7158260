// Stand-in for Microsoft.Web.Administration (IIS management API, not served): one attribute of an element.
namespace Microsoft.Web.Administration
{
    public sealed class ConfigurationAttribute
    {
        private readonly ConfigurationElement element;

        internal ConfigurationAttribute(ConfigurationElement element, string name)
        {
            this.element = element;
            Name = name;
        }

        public string Name { get; }

        public object Value
        {
            get => element[Name];
            set => element[Name] = value;
        }
    }
}
