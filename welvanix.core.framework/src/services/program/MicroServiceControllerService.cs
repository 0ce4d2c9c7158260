/*
 * Keeps the running micro services in step with a start list. Activation registers a handler with
 * the configuration. Each run of that handler stops all services started before, then starts new
 * ones through the subclass's CreateMicroService, in ascending Priority, one per instance id. A
 * service that fails to be created or started is logged and left out. One lock makes restarts and
 * deactivation take turns over the MicroServices array.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.program;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;

using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.framework.services.program
{
    /// <summary>
    /// Starts the configured micro services in start order, each as often as its instance count
    /// says, and stops them with this host; a new start list replaces the running services.
    /// </summary>
    public abstract class MicroServiceControllerService<TMicroServiceConfiguration> : Service where TMicroServiceConfiguration : IMicroServiceConfiguration
    {
        /// <summary>
        /// Serialises startMicroServices and Deactivate, so two start lists, or a start list during
        /// deactivation, cannot stop and replace the array at the same time.
        /// </summary>
        private readonly object access = new object();

        [InjectedService(RunLevel.Load)]
        protected IApplicationPath applicationPathService;

        /// <summary>
        /// Starts out empty, so a deactivation before any start list has nothing to stop.
        /// </summary>
        protected IMicroService[] MicroServices { get; set; } = Array.Empty<IMicroService>();

        protected abstract TMicroServiceConfiguration MicroServiceConfiguration { get; }

        protected abstract IMicroService CreateMicroService(MicroServiceStartInfoData microServiceStartInfo, int instanceId);

        protected override void Activate()
        {
            base.Activate();

            // The configuration decides when the handler runs. With
            // ProgramMainServiceMicroServiceConfigurationService it runs at once, so the services
            // start during activation.
            this.MicroServiceConfiguration.RegisterConfigurationChangedHandler(this.startMicroServices);
        }

        protected override void Deactivate()
        {
            lock (this.access)
            {
                foreach (var microService in this.MicroServices)
                    this.stopMicroService(microService);
            }

            base.Deactivate();
        }

        private void startMicroServices(MicroServiceStartInfoData[] microServiceStartInfos)
        {
            lock (this.access)
            {
                foreach (var microService in this.MicroServices)
                    this.stopMicroService(microService);

                var microServices = new List<IMicroService>();

                // OrderBy is stable, so entries with equal Priority keep their list order. For
                // example, priorities 2, 1, 2 start the second entry, then the first, then the
                // third.
                foreach (var microServiceStartInfo in microServiceStartInfos.OrderBy(msi => msi.Priority))
                {
                    // Instance ids count from 1 up to InstanceCount. A count of 0 or less starts
                    // no instance of that entry.
                    for (var instanceId = 1; instanceId <= microServiceStartInfo.InstanceCount; instanceId++)
                    {
                        try
                        {
                            var microService = this.CreateMicroService(microServiceStartInfo, instanceId);
                            microService.Start(this.ServiceManager);
                            microServices.Add(microService);
                        }
                        catch (Exception exception)
                        {
                            LogError($"Failed to start micro service {microServiceStartInfo.ProcessFileName}: {exception}");
                        }
                    }
                }

                // Only services that started are kept, so only they are stopped later.
                this.MicroServices = microServices.ToArray();
            }
        }

        /// <summary>
        /// A failed Stop is logged as a warning and swallowed, so the loops in the callers still
        /// stop the remaining services.
        /// </summary>
        private void stopMicroService(IMicroService microService)
        {
            try
            {
                microService.Stop();
            }
            catch (Exception exception)
            {
                LogWarning($"Failed to stop micro service {microService}: {exception.Message}");
            }
        }
    }
}
