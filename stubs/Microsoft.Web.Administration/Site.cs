// Stand-in for Microsoft.Web.Administration (IIS management API, not served): one site.
namespace Microsoft.Web.Administration
{
    public sealed class Site
    {
        public string Name { get; set; }

        public long Id { get; set; }

        public ApplicationCollection Applications { get; set; } = new ApplicationCollection();

        public BindingCollection Bindings { get; set; } = new BindingCollection();

        public ObjectState State { get; set; } = ObjectState.Stopped;

        public ObjectState Start()
        {
            State = ObjectState.Started;
            ServerManager.Update(stored => { if (stored.Sites[Name] is Site site) site.State = State; });
            return State;
        }
    }
}
