/*
 * Hosts a task engine inside its own ServiceManager in the same process. CreateEngineHost builds a
 * ServiceManager named "Task Engine", runs the injected initialization delegate on a separate
 * thread, and blocks until the host reaches RunLevel.Run or a minute passes. The host's run level
 * is its only exit signal: it counts as exited once it reaches Terminate, and both ShutdownEngine
 * and KillEngineHost drive it there through RunServices. Host ids are read from the registry
 * entry's ServiceManagerId and from the host's InstanceId.
 */
using System;
using System.Threading;
using System.Diagnostics;

using welvanix.core.framework.attributes;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.threads;

using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.tasks.taskEngine;

namespace welvanix.core.framework.services.tasks.taskAgent
{
    /// <summary>
    /// Task engine service manager managment service
    /// </summary>
    public sealed class TaskEngineServiceManagerManagementService: TaskEngineManagementService<ServiceManager>
    {        
        /// <summary>
        /// Brings the new host up; it receives the new ServiceManager and this service's own
        /// ServiceManager, and CreateEngineHost can only succeed if it advances the host's run
        /// level to Run.
        /// </summary>
        private readonly Action<ServiceManager, ServiceManager> serviceManagerInitialization;
        
        [InjectedService(RunLevel.Load)]
        private IThreadCreator threadCreator;

        /// <summary>
        /// Milliseconds to sleep before a shutdown; ShutdownEngine sets it to zero, so only the
        /// first shutdown on this instance pays the delay.
        /// </summary>
        private int waitForShutdown = 200;
        
        /// <summary>
        /// Constructs task engine agent
        /// </summary>        
        public TaskEngineServiceManagerManagementService(Action<ServiceManager, ServiceManager> serviceManagerInitialization) 
        {
            this.serviceManagerInitialization = serviceManagerInitialization;
        }

        /// <see cref="TaskEngineManagementService{TEngineHost}.HasEngineHostExited"/>
        protected override bool HasEngineHostExited(ServiceManager engineHost)
        {
            return engineHost.CurrentRunLevel == RunLevel.Terminate;
        }

        /// <see cref="TaskEngineManagementService{TEngineHost}.CreateEngineHost"/>
        protected override ServiceManager CreateEngineHost()
        {
            var result = new ServiceManager
            {
                Name = "Task Engine"
            };

            // Initialization runs off the calling thread, and the loop below sees its progress
            // only through result.CurrentRunLevel.
            threadCreator.StartThread(() => serviceManagerInitialization(result, ServiceManager), true, ThreadPriority.Normal, false, "TaskEngine startup for " + result.Name);
                       
            Stopwatch stopwatch = new Stopwatch();
            
            stopwatch.Start();

            // Polls every 20 ms; the int casts compare run levels by enum order, so the wait ends
            // once the host is at Run or any later level, or after 60 seconds.
            while ((int)result.CurrentRunLevel < (int)RunLevel.Run && stopwatch.Elapsed.TotalSeconds < 60)
            {
                Thread.Sleep(20);
            }

            // Anything other than exactly Run fails: a host still below Run at the timeout, or one
            // already past it such as Terminate, raises TaskEngineException with the observed
            // level.
            if (result.CurrentRunLevel != RunLevel.Run)
            {
                throw new TaskEngineException(String.Format("Start of task engine {0} failed. Current run level = {1}", result.Name, result.CurrentRunLevel));
            }

            return result;
        }

        /// <see cref="TaskEngineManagementService{TEngineHost}.ShutdownEngine"/>
        protected override void ShutdownEngine(ServiceManager engineHost)
        {
            // Sleeps 200 ms on the first call; from the second call on this is a 0 ms sleep
            // because of the reset below.
            Thread.Sleep(waitForShutdown);

            waitForShutdown = 0;

            engineHost.RunServices(RunLevel.Terminate);
        }

        /// <see cref="TaskEngineManagementService{TEngineHost}.GetEngineHostId(TaskEngineRegistryEntryData)"/>
        protected override int GetEngineHostId(TaskEngineRegistryEntryData entry)
        {
            return entry.ServiceManagerId;
        }

        /// <see cref="TaskEngineManagementService{TEngineHost}.GetEngineHostId(object)"/>
        protected override int GetEngineHostId(ServiceManager engineHost)
        {
            return engineHost.InstanceId;
        }

        /// <see cref="TaskEngineManagementService{TEngineHost}.KillEngineHost(object)"/>
        protected override void KillEngineHost(ServiceManager engineHost)
        {
            engineHost.RunServices(RunLevel.Terminate);
        }

        /// <see cref="TaskEngineManagementService{TEngineHost}.WaitForEngineHostExit(object, int)"/>
        protected override bool WaitForEngineHostExit(ServiceManager engineHost, int milliSeconds)
        {
            Stopwatch stopwatch = new Stopwatch();

            stopwatch.Start();

            // Polls every 25 ms until the host reports Terminate or more than milliSeconds have
            // elapsed; with milliSeconds = 0 the loop usually sleeps once, since
            // ElapsedMilliseconds starts at 0.
            while (engineHost.CurrentRunLevel != RunLevel.Terminate && stopwatch.ElapsedMilliseconds <= milliSeconds)
            {
                Thread.Sleep(25);
            }

            // Re-reads the run level instead of trusting the loop exit, so a host that reaches
            // Terminate right at the timeout still returns true.
            return HasEngineHostExited(engineHost);
        }
    }
}
