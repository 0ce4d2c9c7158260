// Stand-in for Microsoft.Web.Administration (IIS management API, not served): applicationHost configuration,
// sections kept per path and location.
namespace Microsoft.Web.Administration
{
    public sealed class Configuration
    {
        private readonly ApplicationHostState state;

        internal Configuration(ApplicationHostState state) => this.state = state;

        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            var key = sectionPath + "@" + locationPath;
            if (!state.Sections.TryGetValue(key, out var section))
            {
                state.Sections[key] = section = new ConfigurationSection();
            }
            return section;
        }
    }
}
