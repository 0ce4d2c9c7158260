/*
 * Builds, starts and stops a program whose own services and plugin services run in one
 * ServiceManager. Initialize gathers the services, finds plugins with FindPlugins, lets each
 * plugin add services, creates or fills the ServiceManager and runs it up to RunLevel.Activate.
 * Run and Shutdown then move it on to RunLevel.Run and RunLevel.Terminate. Main chains these steps
 * and calls Shutdown even when initialization fails.
 */
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace welvanix.core.framework.services.program
{
    /// <summary>
    /// Base of every program: runs its own services and the services of the plugins of kind TPlugin
    /// (listed ones and those in the welvanix.*.dll files beside the program) in one ServiceManager.
    /// </summary>
    public abstract class MainProgram<TPlugin> : IMainProgram where TPlugin : IPlugin
    {
        private readonly string name;

        protected MainProgram(string name) : this(name, null)
        {
        }

        /// <summary>
        /// A given ServiceManager is reused and receives the services through RegisterService
        /// instead of being created.
        /// </summary>
        protected MainProgram(string name, ServiceManager serviceManager)
        {
            this.name = name;
            ServiceManager = serviceManager;
        }

        public ServiceManager ServiceManager { get; private set; }

        protected abstract List<IFeature> GetInternalServices();

        protected virtual void RegisterExternalResources(TPlugin[] plugins)
        {
            foreach (var plugin in plugins)
                plugin.RegisterExternalResources(ServiceManager);
        }

        public void ShowProgress(int value, int max)
        {
            // Prints the percent in three columns, then four backspaces so the next call
            // overwrites it: 5 of 20 gives " 25%". A max of 0 counts as 1, and the long product
            // avoids overflow for large values.
            Console.Write($"{value * 100L / Math.Max(max, 1),3}%\b\b\b\b");
        }

        public bool Initialize(Action<List<IFeature>> preServiceCustomization = null, Action<List<IFeature>> postServiceCustomization = null)
        {
            var services = GetInternalServices();
            preServiceCustomization?.Invoke(services);

            // Plugins are searched beside the assembly of the concrete program type, not beside
            // this base class.
            var plugins = FindPlugins(services, Path.GetDirectoryName(GetType().Assembly.Location));
            if (typeof(TPlugin) != typeof(INoPlugin))
                Console.WriteLine($"{name}: {typeof(TPlugin).Name} plugins: {string.Join(", ", plugins.Select(p => p.GetType().FullName))}");

            // Plugins add their services in rank order, and each one sees the list including
            // services added by earlier plugins.
            foreach (var plugin in plugins)
                services.AddRange(plugin.GetPluginServices(services));
            postServiceCustomization?.Invoke(services);

            if (ServiceManager == null)
                ServiceManager = new ServiceManager(services.ToArray()) { Name = name };
            else
                services.ForEach(service => ServiceManager.RegisterService(service));

            RegisterExternalResources(plugins);
            // In Main, the result of the Activate run decides whether Run happens.
            return ServiceManager.RunServices(RunLevel.Activate);
        }

        public void Run()
        {
            ServiceManager.RunServices(RunLevel.Run);
        }

        public void Shutdown()
        {
            ServiceManager.RunServices(RunLevel.Terminate);
        }

        public void Main(Action<List<IFeature>> preServiceCustomization = null, Action<List<IFeature>> postServiceCustomization = null)
        {
            if (Initialize(preServiceCustomization, postServiceCustomization))
                Run();
            Shutdown();
        }

        /// <summary>
        /// The listed plugins of kind TPlugin, then one instance of every other class of that kind in
        /// the welvanix.*.dll files of the folder (public or not), ordered by InitializationRank.
        /// </summary>
        public static TPlugin[] FindPlugins(IEnumerable<IFeature> services, string folder)
        {
            // Plugins already among the services come first and are not instantiated again.
            // INoPlugin skips the folder scan.
            var plugins = services.OfType<TPlugin>().ToList();
            if (typeof(TPlugin) != typeof(INoPlugin))
            {
                // known stops a second instance of a type, whether it was listed or found again in
                // another file.
                var known = new HashSet<Type>(plugins.Select(plugin => plugin.GetType()));
                foreach (var file in Directory.GetFiles(folder, "welvanix.*.dll"))
                    foreach (var type in loadTypes(file))
                        if (isPlugin(type) && known.Add(type))
                            plugins.Add((TPlugin)Activator.CreateInstance(type, true));
            }

            // OrderBy is stable, so for equal ranks listed plugins stay before found ones, and
            // found ones stay in file order.
            return plugins.OrderBy(plugin => plugin.InitializationRank).ToArray();
        }

        private static bool isPlugin(Type type)
        {
            try
            {
                // A plugin must be a concrete, closed class of kind TPlugin with a parameterless
                // constructor of any visibility.
                return type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && typeof(TPlugin).IsAssignableFrom(type) &&
                       type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            }
            catch (TypeLoadException)
            {
                // A type that needs an assembly this runtime lacks (WPF under Mono) is no plugin here.
                return false;
            }
        }

        private static IEnumerable<Type> loadTypes(string file)
        {
            try
            {
                // A partly loadable assembly still yields the types that did load, and a file that
                // is not a .NET assembly yields none. Other load errors propagate.
                return Assembly.LoadFrom(file).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(type => type != null);
            }
            catch (BadImageFormatException)
            {
                return Type.EmptyTypes;
            }
        }
    }
}
