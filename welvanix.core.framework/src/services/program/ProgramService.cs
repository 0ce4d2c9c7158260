/*
 * Implements IProgram around a manual-reset shutdown signal: Run blocks on it, and
 * InitiateShutdown sets it from any thread. Load decides whether the program runs as a service. In
 * interactive mode, a background thread calls InitiateShutdown after a console line is read. When
 * configuration enables it, InitiateShutdown also starts a timer thread that forces the process to
 * exit.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.threads;

using System;
using System.Diagnostics;
using System.Threading;

namespace welvanix.core.framework.services.program
{
    // The ResetEvent is set when [enter] is pressed or the signal is set by other threads.
    public class ProgramService : Service, IProgram
    {
        /// <summary>
        /// When false, Run returns right after base.Run without waiting.
        /// </summary>
        private readonly bool waitForShutDownSignal;
        /// <summary>
        /// Manual reset, so once set every later wait returns at once.
        /// </summary>
        private readonly ManualResetEvent shutDownSignal = new ManualResetEvent(false);

        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;

        [InjectedService(RunLevel.Load)]
        private IEnvironment environment;

        [InjectedService(RunLevel.Load)]
        private ICommandLine commandLine;

        [InjectedService(RunLevel.Load)]
        private IConsole console;

        [InjectedService(RunLevel.Load)]
        private IThreadCreator threadCreator;

        public ProgramService(bool waitForShutDownSignal = true)
        {
            this.waitForShutDownSignal = waitForShutDownSignal;
        }

        public bool IsServiceProgram { get; private set; }

        /// <summary>
        /// Safe to call more than once for the signal, but each call with forced exit enabled
        /// starts another timer thread.
        /// </summary>
        public void InitiateShutdown()
        {
            try
            {
                // The stack trace shows at debug level who requested shutdown.
                LogDebug(new StackTrace().ToString());

                this.shutDownSignal.Set();
            }
            catch (Exception ex)
            {
                LogWarning("Failed to signal shutdown event (" + ex.Message + "). Continuing shutdown processing ...");
            }

            // Only when enabled and only for welvanix.* processes, a background thread ends the
            // process with exit code -1 if orderly shutdown hasn't finished within the set seconds
            // (default 5).
            if (this.applicationConfiguration?.GetValue<bool>("process.forceExit.enabled", false) == true && Process.GetCurrentProcess().ProcessName.StartsWith("welvanix.", StringComparison.OrdinalIgnoreCase))
            {
                var forcedShutdownThread = this.threadCreator.CreateThread(() =>
                {
                    // For example, the default of 5 seconds gives a sleep of 5000 ms before exit
                    // code -1 is set.
                    Thread.Sleep(this.applicationConfiguration.GetValue<int>("process.forceExit.seconds", 5) * 1000);

                    LogDiagnostic("Forced process termination!");

                    this.environment.ExitCode = -1;
                    this.environment.ExitProcess();
                }, false, ThreadPriority.Normal, "Forced Process Termination");

                // Background, so the timer does not keep the process alive if orderly shutdown
                // finishes first.
                forcedShutdownThread.IsBackground = true;
                forcedShutdownThread.Start();
            }
        }

        protected override void Load()
        {
            base.Load();

            // True only when the session is not interactive and neither the parent id nor the
            // child exit event parameter is given. A child started by the controller is therefore
            // never a service program.
            IsServiceProgram = !this.environment.UserInteractive && string.IsNullOrEmpty(this.commandLine.GetParameterValue(ParentProcessService.ParentProcessIdCommandLineParameter, string.Empty)) &&
                                                                    string.IsNullOrEmpty(this.commandLine.GetParameterValue(ParentProcessService.ChildExitEventCommandLineParameter, string.Empty));
        }

        protected override void Run()
        {
            base.Run();

            // Service programs and instances built with waitForShutDownSignal false return here
            // without blocking.
            if (this.waitForShutDownSignal && !IsServiceProgram)
            {
                if (this.environment.UserInteractive)
                {
                    var consoleThread = this.threadCreator.CreateThread(() =>
                    {
                        LogDiagnostic("Press [Enter] key to shutdown ...");

                        this.console.ReadLine();

                        InitiateShutdown();
                    }, false, ThreadPriority.Normal, "Wait for shutdown signal for " + this.ServiceManager.Name);

                    // Background, so a pending ReadLine does not keep the process alive after
                    // shutdown.
                    consoleThread.IsBackground = true;
                    consoleThread.Start();
                }

                // Wait until any service signals termination
                this.shutDownSignal.WaitOne();
            }
        }

        protected override void Exit()
        {
            base.Exit();

            // Disposed only after base.Exit has run.
            this.shutDownSignal.Dispose();
        }
    }
}
