// Stand-in for Microsoft.Web.Administration (IIS management API, not served): reads and commits the application
// pools, sites and sections of applicationHost, kept as JSON under the user's local application data (as IIS Express
// keeps a per-user applicationhost.config), so a later run reads back what an earlier one committed.
using System;
using System.IO;
using Newtonsoft.Json;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private readonly ApplicationHostState state = Load();

        public ApplicationPoolCollection ApplicationPools => state.ApplicationPools;

        public SiteCollection Sites => state.Sites;

        public Configuration GetApplicationHostConfiguration() => new Configuration(state);

        public void CommitChanges() => Save(state);

        public void Dispose()
        {
        }

        private static string StatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft.Web.Administration", "applicationHost.json");

        private static ApplicationHostState Load() =>
            File.Exists(StatePath) ? JsonConvert.DeserializeObject<ApplicationHostState>(File.ReadAllText(StatePath)) : new ApplicationHostState();

        private static void Save(ApplicationHostState applicationHostState)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, JsonConvert.SerializeObject(applicationHostState, Formatting.Indented));
        }

        /// <summary>
        /// Run state changes take effect at once, without CommitChanges, as with IIS.
        /// </summary>
        internal static void Update(Action<ApplicationHostState> change)
        {
            var stored = Load();
            change(stored);
            Save(stored);
        }
    }
}
