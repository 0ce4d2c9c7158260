// Stand-in for Microsoft.Web.Administration (IIS management API, not served): pipeline mode of an application pool.
namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }
}
