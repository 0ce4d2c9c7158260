/*
 * Creates micro services that run inside this process. CreateMicroService loads the assembly named
 * by the process file name, instantiates its program class with the instance id, and wraps it in a
 * MicroServiceProgram. Start runs the program's Main on a thread from the host's IThreadCreator
 * and lets serviceCustomization adjust the feature list. Stop asks the program's own service
 * manager to shut down and waits up to five seconds for the thread.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.program;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace welvanix.core.framework.services.program
{
    /// <summary>
    /// Runs each configured micro service inside this process: the program class of the micro
    /// service assembly is created with its instance id and runs on its own thread.
    /// </summary>
    public sealed class ProgramMicroServiceControllerService : MicroServiceControllerService<ProgramMainServiceMicroServiceConfigurationService>
    {
        /// <summary>
        /// Called with this host's service manager and the feature list of a starting micro service.
        /// </summary>
        private readonly Action<ServiceManager, List<IFeature>> serviceCustomization;

        [InjectedService(RunLevel.Load)]
        private IMicroServiceConfiguration microServiceConfiguration;

        public ProgramMicroServiceControllerService(Action<ServiceManager, List<IFeature>> serviceCustomization)
        {
            this.serviceCustomization = serviceCustomization;
        }

        /// <summary>
        /// The injected configuration must be a ProgramMainServiceMicroServiceConfigurationService
        /// or a subclass of it; any other type makes this cast throw InvalidCastException.
        /// </summary>
        protected override ProgramMainServiceMicroServiceConfigurationService MicroServiceConfiguration => (ProgramMainServiceMicroServiceConfigurationService)this.microServiceConfiguration;

        protected override IMicroService CreateMicroService(MicroServiceStartInfoData microServiceStartInfo, int instanceId)
        {
            // The program class is the class of the assembly's entry point, e.g.
            // welvanix.core.services.logging.Program in welvanix.core.services.logging.exe.
            var programType = Assembly.Load(Path.GetFileNameWithoutExtension(microServiceStartInfo.ProcessFileName)).EntryPoint.DeclaringType;

            // The program class needs a constructor that takes the int instance id. A missing
            // assembly, entry point or constructor throws, and the base class then logs it and
            // skips that instance.
            return new MicroServiceProgram((IMainProgram)Activator.CreateInstance(programType, instanceId), this.serviceCustomization);
        }

        private sealed class MicroServiceProgram : IMicroService
        {
            private readonly IMainProgram program;
            private readonly Action<ServiceManager, List<IFeature>> serviceCustomization;
            /// <summary>
            /// Null until Start runs; Stop copes with that.
            /// </summary>
            private Thread thread;

            public MicroServiceProgram(IMainProgram program, Action<ServiceManager, List<IFeature>> serviceCustomization)
            {
                this.program = program;
                this.serviceCustomization = serviceCustomization;
            }

            public void Start(ServiceManager serviceManager)
            {
                // With a null serviceCustomization, the feature list passes to Main unchanged. The
                // thread is named after the program class, for example "MicroService
                // welvanix.core.services.logging.Program".
                this.thread = serviceManager.GetFeature<IThreadCreator>(true, false)!.StartThread(
                    () => this.program.Main(features => this.serviceCustomization?.Invoke(serviceManager, features)),
                    true, ThreadPriority.Normal, false, "MicroService " + this.program.GetType().FullName);
            }

            public void Stop()
            {
                // Without a program service manager or an IProgram feature, no shutdown is
                // requested, and Stop only waits on the thread.
                this.program.ServiceManager?.GetFeature<IProgram>(false)?.InitiateShutdown();

                // Waits at most 5000 ms. The Join result is not checked, so a thread still running
                // after that is left running.
                this.thread?.Join(5000);
            }

            public void Kill()
            {
                // Runs the Terminate run level of the program's own services directly instead of
                // requesting a shutdown.
                this.program.ServiceManager?.RunServices(RunLevel.Terminate);
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Names the service in the base class's stop-failure warning.
            /// </summary>
            public override string ToString() => this.program.GetType().FullName;
        }
    }
}
