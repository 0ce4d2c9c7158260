/*
 * Task engine plugin that contributes the framework's script service cluster plus a script
 * execution task executor. It also registers the script storage and license storage features as
 * external references under fixed names through the RPC registration feature.
 */
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.services;
using welvanix.core.framework.services.scripting;
using System.Linq;

namespace welvanix.core.framework.plugins.scripting
{
    public sealed class ScriptingTaskEnginePlugin : Service, ITaskEnginePlugin
    {
        public int InitializationRank => 100;

        /// <summary>
        /// Cast&lt;Service&gt; throws InvalidCastException if any cluster member is not a Service.
        /// The executor is appended after the cluster members.
        /// </summary>
        public Service[] GetPluginServices(System.Collections.Generic.List<welvanix.core.framework.interfaces.services.IFeature> services) => new System.Collections.Generic.List<Service>(FrameworkServiceClusters.ScriptServices.Cast<Service>()) { new ScriptExecutionTaskExecutorService() }.ToArray();

        public void RegisterExternalResources(ServiceManager serviceManager)
        {
            // The RPC registration feature must already be available from the ServiceManager when
            // this runs.
            serviceManager.GetFeature<IRpcExternalReferenceRegistration>().RegisterExternalFeatureReference<IScriptStorage>("welvanix.services.storage.scripting");
            serviceManager.GetFeature<IRpcExternalReferenceRegistration>().RegisterExternalFeatureReference<ILicenseStorage>("welvanix.services.storage.license");
        }
    }
}
