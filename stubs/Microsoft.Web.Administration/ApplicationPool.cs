// Stand-in for Microsoft.Web.Administration (IIS management API, not served): one application pool.
namespace Microsoft.Web.Administration
{
    public sealed class ApplicationPool
    {
        public string Name { get; set; }

        public ManagedPipelineMode ManagedPipelineMode { get; set; }

        public string ManagedRuntimeVersion { get; set; } = "v4.0";

        public ApplicationPoolProcessModel ProcessModel { get; set; } = new ApplicationPoolProcessModel();

        public ObjectState State { get; set; } = ObjectState.Stopped;

        public ObjectState Start()
        {
            State = ObjectState.Started;
            ServerManager.Update(stored => { if (stored.ApplicationPools[Name] is ApplicationPool pool) pool.State = State; });
            return State;
        }
    }
}
