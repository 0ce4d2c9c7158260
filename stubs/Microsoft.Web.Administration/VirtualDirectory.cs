// Stand-in for Microsoft.Web.Administration (IIS management API, not served): one virtual directory.
namespace Microsoft.Web.Administration
{
    public sealed class VirtualDirectory : ConfigurationElement
    {
        public string Path { get; set; }
    }
}
