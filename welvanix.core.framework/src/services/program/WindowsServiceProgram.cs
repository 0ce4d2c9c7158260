/*
 * Hosts a set of features either as a console application or under the Windows service control
 * manager. Run chooses between the two with Environment.UserInteractive. In interactive mode it
 * drives a ServiceManager straight to Terminate; otherwise ServiceBase.Run hands control to the
 * service callbacks, which call start and stop. start always stops the current manager first and
 * builds a new one from the factory, so each start or resume gets fresh feature instances.
 */
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.services;

using System;
using System.ServiceProcess;

namespace welvanix.core.framework.services.program
{
    public sealed class WindowsServiceProgram : ServiceBase
    {
        private readonly string name;
        private readonly Func<IFeature[]> servicesFactory;
        /// <summary>
        /// Null while stopped; stop sets it back to null.
        /// </summary>
        private ServiceManager? serviceManager;

        public WindowsServiceProgram(string name, Func<IFeature[]> servicesFactory)
        {
            this.name = name;
            this.servicesFactory = servicesFactory;
        }

        public void Run()
        {
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Running Service as Console-Application!");
                Console.WriteLine(string.Empty);

                this.serviceManager = new ServiceManager(this.servicesFactory()) { Name = this.name };
                // The interactive path runs the whole lifecycle in this call, and the service
                // callbacks are not used.
                this.serviceManager.RunServices(RunLevel.Terminate);
            }
            else
            {
                // ServiceBase.Run blocks until the service stops.
                Run(this);
            }
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            this.start();
        }
        
        protected override void OnContinue()
        {
            base.OnContinue();

            this.start();
        }

        protected override void OnShutdown()
        {
            base.OnShutdown();

            this.stop();
        }

        /// <summary>
        /// Suspend tears the services down, and every resume status builds a new manager. All
        /// statuses are passed on to the base.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    this.stop();
                    break;

                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                case PowerBroadcastStatus.ResumeAutomatic:
                    this.start();
                    break;
            }

            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnPause()
        {
            // Pausing tears down completely; OnContinue later builds a new manager.
            this.stop();
            base.OnPause();
        }

        protected override void OnStop()
        {
            this.stop();
            base.OnStop();
        }

        private void start()
        {
            this.stop();

            this.serviceManager = new ServiceManager(this.servicesFactory()) { Name = this.name };
            // Runs only up to RunLevel.Run, so OnStart can return while the services keep running;
            // stop later drives them to Terminate.
            this.serviceManager.RunServices(RunLevel.Run);
        }

        private void stop()
        {
            if (this.serviceManager != null)
            {
                try
                {
                    this.serviceManager.RunServices(RunLevel.Terminate);
                }
                finally
                {
                    // Cleared in finally, so a failing Terminate is not retried and the next start
                    // still creates a new manager.
                    this.serviceManager = null;
                }
            }
        }
    }
}
