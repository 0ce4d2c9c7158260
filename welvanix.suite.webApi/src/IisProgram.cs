/*
 * MainProgram variant for the web API. Its internal services are the common application cluster
 * plus the notify forwarder registry. The constructors differ only in the program name, which may
 * include an instance id, or in handing an existing ServiceManager to the base.
 */
using welvanix.core.framework;
using welvanix.core.framework.services;
using welvanix.core.framework.services.program;
using welvanix.core.framework.interfaces.plugins;
using welvanix.suite.webApi.services;

namespace welvanix.suite.webApi
{
    public sealed class IisProgram : MainProgram<IWebApiPlugin>
    {
        public IisProgram(int instanceId)
            : base($"webApi  {instanceId}")
        {
        }

        public IisProgram()
            : base("webApi")
        {
        }

        public IisProgram(ServiceManager serviceManager)
            : base("webApi", serviceManager)
        {
        }

        /// <summary>
        /// This list is smaller than the one getServiceManager assembles in Global.asax, because it
        /// leaves out the communication, time and remote logging clusters.
        /// </summary>
        protected override System.Collections.Generic.List<welvanix.core.framework.interfaces.services.IFeature> GetInternalServices()
        {
            System.Collections.Generic.List<welvanix.core.framework.interfaces.services.IFeature> services = new System.Collections.Generic.List<welvanix.core.framework.interfaces.services.IFeature>();

            services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            services.Add(new NotifyForwarderRegistryService());

            return services;
        }
    }
}
