// Stand-in for Microsoft.Web.Administration (IIS management API, not served): one application of a site.
namespace Microsoft.Web.Administration
{
    public sealed class Application
    {
        public string Path { get; set; }

        public string ApplicationPoolName { get; set; } = "DefaultAppPool";

        public VirtualDirectoryCollection VirtualDirectories { get; set; } = new VirtualDirectoryCollection();
    }
}
