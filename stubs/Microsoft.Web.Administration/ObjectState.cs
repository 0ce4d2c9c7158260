// Stand-in for Microsoft.Web.Administration (IIS management API, not served): run state of pools and sites.
namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }
}
