/*
 * Shuts this program down when the process that launched it goes away. During Activate it reads
 * two optional command-line parameters: the name of an exit event and a parent process id. For
 * each parameter that is present, it starts a watchdog thread. That thread blocks until the event
 * is signalled or the parent process exits, then calls InitiateShutdown on the injected program.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.threads;

using System.Diagnostics;
using System.Threading;

namespace welvanix.core.framework.services.program
{
    /// <summary>
    /// If the command line parameter --ParentProcessId is given then the server
    /// will be shutdown when the parent process exits. This might be usefull when
    /// running the server as a child process under control of another application
    /// </summary>
    public sealed class ParentProcessService : Service
    {
        /// <summary>
        /// ProcessMicroServiceControllerService passes both names to each child prefixed with "--".
        /// It also strips them from the arguments it forwards.
        /// </summary>
        public const string ParentProcessIdCommandLineParameter = "ParentProcessId";
        public const string ChildExitEventCommandLineParameter = "ChildExitEventName";

        [InjectedService(RunLevel.Activate)]
        private ICommandLine commandLine;

        [InjectedService(RunLevel.Activate)]
        private IProgram program;

        [InjectedService(RunLevel.Load)]
        private IThreadCreator threadCreator;

        protected override void Activate()
        {
            base.Activate();

            // The empty default means a missing parameter starts no event watcher.
            var childExitEventName = this.commandLine.GetParameterValue(ChildExitEventCommandLineParameter, string.Empty);

            if (!string.IsNullOrEmpty(childExitEventName))
            {
                this.threadCreator.StartParameterizedThread((string childExitEvent) =>
                {
                    try
                    {
                        // If no event of that name exists, the thread ends without shutting down.
                        // Any exception is swallowed, so a failure here never triggers shutdown.
                        if (EventWaitHandle.TryOpenExisting(childExitEvent, out var childExitEventHandle))
                        {
                            childExitEventHandle.WaitOne();
                            this.program.InitiateShutdown();
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }, childExitEventName, true, ThreadPriority.Normal, "Service watch dog");
            }

            // A missing or non-numeric id fails TryParse, and no parent watcher is started.
            if (int.TryParse(this.commandLine.GetParameterValue(ParentProcessIdCommandLineParameter, string.Empty), out var parentPid))
            {
                this.threadCreator.StartParameterizedThread((int parentPid) =>
                {
                    try
                    {
                        // GetProcessById throws when no process has that id. The finally block
                        // still runs, so a parent that is already gone ends this program at once.
                        var parentProcess = Process.GetProcessById(parentPid);
                        parentProcess.WaitForExit();

                        // Mono returns from WaitForExit at once for a process that is not its child.
                        while (!parentProcess.HasExited)
                            Thread.Sleep(500);
                    }
                    finally
                    {
                        // Runs after the parent exits and also after any exception, so the parent
                        // watcher always ends in shutdown.
                        this.program.InitiateShutdown();
                    }

                }, parentPid, true, ThreadPriority.Normal, "Parent process watch dog");
            }
        }

        public ParentProcessService()
        {
        }
    }
}
