// Stand-in for Microsoft.Web.Administration (IIS management API, not served): process model of a pool.
namespace Microsoft.Web.Administration
{
    public sealed class ApplicationPoolProcessModel
    {
        public bool LoadUserProfile { get; set; } = true;
    }
}
