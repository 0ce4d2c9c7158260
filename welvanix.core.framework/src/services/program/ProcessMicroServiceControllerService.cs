/*
 * Runs each micro service as a separate child process from the installation folder and restarts it
 * when it exits on its own. CreateMicroService builds a MicroServiceProcess per instance.
 * Instances of the same executable share one named exit event, and all instances share one
 * internal exit event. Load kills leftover processes and collects this program's own arguments to
 * forward to children. Each child receives this process id and the exit event name, which
 * ParentProcessService in the child watches. Deactivate sets the internal event, waits briefly for
 * watchdogs to report, lets the base stop the rest and closes the named events. Exit kills any
 * matching processes that remain.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.program;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.threads;

using Microsoft.Win32.SafeHandles;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace welvanix.core.framework.services.program
{
    public sealed class ProcessMicroServiceControllerService : MicroServiceControllerService<ProcessMainServiceMicroServiceConfigurationService>
    {
        [InjectedService(RunLevel.Load)]
        private ICommandLine commandLine;

        /// <summary>
        /// Keyed by ProcessFileName, so every instance of the same executable shares one event.
        /// Setting it from one instance's Stop signals all of them.
        /// </summary>
        private readonly ConcurrentDictionary<string, EventWaitHandle> externalChildExitEvents = new ConcurrentDictionary<string, EventWaitHandle>();
        /// <summary>
        /// Holds the event name under the same key, so later instances of that file give their
        /// children the name of the existing event.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> externalChildExitEventNames = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Set once in Deactivate and never reset. Every watchdog waits on it, and
        /// startMicroServiceProcess refuses to start a child once it is set.
        /// </summary>
        private readonly ManualResetEvent internalServiceExitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Filled from watchdog threads through the terminatedAction callback as each watchdog
        /// finishes. Deactivate compares its count with MicroServices.Length.
        /// </summary>
        private readonly ConcurrentBag<IMicroService> terminatedMicroServiceProcesses = new ConcurrentBag<IMicroService>();

        [InjectedService(RunLevel.Load)]
        private IMicroServiceConfiguration microServiceConfiguration;

        /// <summary>
        /// Built in Load and appended to the arguments of every child.
        /// </summary>
        private string propagatedCommandLineArguments = string.Empty;

        protected override IMicroService CreateMicroService(MicroServiceStartInfoData microServiceStartInfo, int instanceId)
        {
            // A fresh event name per call; it is only used when no event exists yet for this file
            // name, otherwise the cached event's name is given to the child.
            var childExitEventName = "welvanix.exit." + Guid.NewGuid().ToString().Replace("-", string.Empty);

            if (!externalChildExitEvents.TryGetValue(microServiceStartInfo.ProcessFileName, out var childExitEvent))
            {
                // Named manual-reset event, initially unset; once set it stays signalled for every
                // child of that file.
                childExitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, childExitEventName);
                externalChildExitEvents[microServiceStartInfo.ProcessFileName] = childExitEvent;
                externalChildExitEventNames[microServiceStartInfo.ProcessFileName] = childExitEventName;
            }
            else
            {
                childExitEventName = externalChildExitEventNames[microServiceStartInfo.ProcessFileName];
            }

            // The executable path is the installation folder plus the file name. Arguments are the
            // start info's arguments, a space, then the propagated ones; for example "--a 1" and
            // "--b" give "--a 1 --b".
            return new MicroServiceProcess(
                Path.Combine(this.applicationPathService.InstallationBinaryPath, microServiceStartInfo.ProcessFileName),
                microServiceStartInfo.CommandLineArguments + " " + this.propagatedCommandLineArguments,
                this.internalServiceExitEvent,
                childProcess => this.terminatedMicroServiceProcesses.Add(childProcess),
                childExitEventName,
                childExitEvent,
                this.LogError,
                this.LogWarning,
                this.LogInfo,
                this.LogDebug);
        }

        public ProcessMicroServiceControllerService()
        {
        }

        /// <summary>
        /// A hard cast, so an injected configuration of another type throws InvalidCastException
        /// here.
        /// </summary>
        protected override ProcessMainServiceMicroServiceConfigurationService MicroServiceConfiguration => (ProcessMainServiceMicroServiceConfigurationService)this.microServiceConfiguration;

        protected override void Load()
        {
            base.Load();

            // Kills leftover welvanix.* processes from the install folder before new children are
            // started, so stale instances from an earlier run don't keep running beside the new
            // ones.
            this.killAllRunningMicroServiceProcesses();

            var propagatedCommandLineArguments = new List<string>();

            var commandLineArguments = this.commandLine.Arguments;

            // Index 0 is never forwarded.
            for (var i = 1; i < commandLineArguments.Length; i++)
            {
                // The match is case-insensitive but must be the exact "--Name" form. The value
                // after it is dropped too, so a child never inherits this process's parent id or
                // exit event and gets its own instead. Example: [x, --ParentProcessId, 42,
                // --Verbose] forwards only "--Verbose".
                if (commandLineArguments[i].Equals($"--{ParentProcessService.ParentProcessIdCommandLineParameter}", StringComparison.OrdinalIgnoreCase) ||
                    commandLineArguments[i].Equals($"--{ParentProcessService.ChildExitEventCommandLineParameter}", StringComparison.OrdinalIgnoreCase))
                {
                    ++i; // skip next parameter too

                    continue;
                }

                propagatedCommandLineArguments.Add(commandLineArguments[i]);
            }

            // Arguments starting with "--" or containing no space or tab are kept as they are;
            // others are wrapped in double quotes. For example, "abc" stays as it is and "my dir"
            // becomes "\"my dir\"".
            this.propagatedCommandLineArguments = string.Join(" ", propagatedCommandLineArguments.Select(cla => cla.StartsWith("--", StringComparison.OrdinalIgnoreCase) || cla.IndexOfAny(new[] { ' ', '\t' }) <= 0 ? cla : $"\"{cla}\""));
        }

        protected override void Deactivate()
        {
            this.LogDebug("Stopping all processes");

            // Wakes every watchdog through its third wait handle, so each one stops restarting its
            // child and reports termination. It also blocks any new start.
            this.internalServiceExitEvent.Set();

            this.LogDebug("Waiting for all processes to be exited");

            var stopwatch = Stopwatch.StartNew();

            // Polls every 50 ms for about one second, or until every micro service has reported
            // termination.
            while (stopwatch.Elapsed.TotalSeconds <= 1.0 && this.terminatedMicroServiceProcesses.Count != this.MicroServices.Length)
                Thread.Sleep(50);

            // Drops the micro services that already terminated, so base.Deactivate only handles
            // the ones still listed.
            this.MicroServices = this.MicroServices.Where(ms => !this.terminatedMicroServiceProcesses.Contains(ms)).ToArray();

            base.Deactivate();

            this.MicroServices = Array.Empty<IMicroService>();

            // ToArray takes a snapshot before the events are closed.
            foreach (var childExitEvent in this.externalChildExitEvents.Values.ToArray())
            {
                childExitEvent.Close();
                childExitEvent.Dispose();
            }

            // Clearing both maps makes a later CreateMicroService create fresh events and names.
            this.externalChildExitEvents.Clear();
            this.externalChildExitEventNames.Clear();

            this.LogInfo("Deactivate finished");
        }

        protected override void Exit()
        {
            // Runs again on exit to end any matching child that outlived deactivation.
            this.killAllRunningMicroServiceProcesses();

            base.Exit();
        }

        /// <summary>
        /// Matches only processes whose name starts with "welvanix." and whose executable lies
        /// directly in the installation folder, never this process itself.
        /// </summary>
        private void killAllRunningMicroServiceProcesses()
        {
            try
            {
                var currentProcessId = Process.GetCurrentProcess().Id;

                // GetDirectoryName returns no trailing separator, so "/opt/app/" must become
                // "/opt/app" for the comparison to match.
                var installPath = this.applicationPathService.InstallationBinaryPath.TrimEnd('\\', '/');

                // programFileName returns an empty string for unrelated processes, so their file
                // name cannot pass the "welvanix." prefix test.
                var processes =
                    Process
                        .GetProcesses()
                        .Where(process =>
                               process.Id != currentProcessId &&
                               Path.GetFileName(programFileName(process)).StartsWith("welvanix.", StringComparison.OrdinalIgnoreCase) &&
                               (Path.GetDirectoryName(programFileName(process))?.Equals(installPath, StringComparison.OrdinalIgnoreCase) ?? false))
                        .ToArray();

                // Kills in parallel. A failure on one process is ignored and does not stop the
                // others.
                Parallel.ForEach(processes, microServiceProcess =>
                {
                    try
                    {
                        microServiceProcess.Kill();
                    }
                    catch
                    {
                        // ignored
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure while listing or filtering processes is only logged, with its
                // message alone.
                LogError(ex.Message);
            }
        }

        /// <summary>
        /// Returns the full executable path of a process, or an empty string when it cannot be
        /// determined this way.
        /// </summary>
        private static string programFileName(Process process)
        {
            // For a native welvanix.* process, the main module's path is used; a null module gives
            // an empty string.
            if (process.ProcessName.StartsWith("welvanix.", StringComparison.OrdinalIgnoreCase))
                return process.MainModule?.FileName ?? string.Empty;

            // Under Mono a program runs as mono-sgen; its own file is the first .exe of its command line.
            if (process.ProcessName.StartsWith("mono", StringComparison.Ordinal) && File.Exists($"/proc/{process.Id}/cmdline"))
                return File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0').FirstOrDefault(argument => argument.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;

            return string.Empty;
        }

        /// <summary>
        /// One child process together with its watchdog thread. Start launches the child and starts
        /// the watchdog, which restarts the child after an unexpected exit. When the child exit
        /// event or the service exit event is set, the watchdog stops restarting and reports
        /// through terminatedAction.
        /// </summary>
        private sealed class MicroServiceProcess : IMicroService, IDisposable
        {
            /// <summary>
            /// Shared with every instance of the same executable file.
            /// </summary>
            private readonly EventWaitHandle? childExitEvent;
            private readonly string childExitEventName;
            private readonly string commandLineArguments;
            private readonly string processName;
            /// <summary>
            /// Shared with every instance created by the controller.
            /// </summary>
            private readonly EventWaitHandle? serviceExitEvent;
            private readonly Action<MicroServiceProcess> terminatedAction;
            private readonly Action<string> logError;
            private readonly Action<string> logWarning;
            private readonly Action<string> logInfo;
            private readonly Action<string> logDebug;
            private IApplicationPath? applicationPath;
            private IEnvironment? environment;
            private Process? process;

            public MicroServiceProcess(string processName, string commandLineArguments, EventWaitHandle? serviceExitEvent, Action<MicroServiceProcess> terminatedAction, string childExitEventName, EventWaitHandle? childExitEvent, Action<string> logError, Action<string> logWarning, Action<string> logInfo, Action<string> logDebug)
            {
                this.processName = processName;
                this.commandLineArguments = commandLineArguments;
                this.serviceExitEvent = serviceExitEvent;
                this.terminatedAction = terminatedAction;
                this.childExitEventName = childExitEventName;
                this.childExitEvent = childExitEvent;
                this.logError = logError;
                this.logWarning = logWarning;
                this.logInfo = logInfo;
                this.logDebug = logDebug;
            }

            public void Start(ServiceManager serviceManager)
            {
                // Fetched before startMicroServiceProcess, which reads both the environment and
                // the installation path.
                this.applicationPath = serviceManager.GetFeature<IApplicationPath>(true, false)!;
                this.environment = serviceManager.GetFeature<IEnvironment>(true, false)!;

                // Null when the service exit event is already set. The watchdog loop then never
                // runs and reports termination at once.
                this.process = this.startMicroServiceProcess();

                serviceManager.GetFeature<IThreadCreator>(true, false)!.StartThread(this.processWatchdog, true, ThreadPriority.Normal, false, "ProcessWatchDog for " + this.processName);
            }

            /// <summary>
            /// Setting the child exit event signals every child of the same file and ends their
            /// watchdogs' restart loops as well.
            /// </summary>
            public void Stop()
            {
                // Send a Newline to child process

                try
                {
                    // Any exception from writing, such as when the child has already exited, is
                    // ignored.
                    this.process?.StandardInput.WriteLine();
                    this.process?.StandardInput.Flush();
                }
                catch
                {
                    // ignored
                }

                // Signal exit event

                this.childExitEvent!.Set();

                // Give process some time to terminate itself

                this.process?.WaitForExit(500);
            }

            /// <summary>
            /// Any failure is swallowed, including the case where no process was ever started.
            /// </summary>
            public void Kill()
            {
                try
                {
                    this.logWarning($"Killing process {this.processName} ...");
                    this.process!.Refresh();
                    this.process!.Kill();
                    this.process!.WaitForExit(100);
                }
                catch
                {
                    // ignored
                }
            }

            private Process? startMicroServiceProcess()
            {
                // A zero-timeout check that does not block; returning null ends the caller's
                // restart loop.
                if (this.serviceExitEvent!.WaitOne(0))
                    return null;

                var isRedirectedOutput = Environment.UserInteractive && !Diagnostic.IsUnitTesting;

                this.logInfo("Starting process " + this.processName + " ...");

                // Arguments are the parent id, the exit event name, then the configured and
                // propagated arguments. " --IsUnitTesting" is added only when this process is unit
                // testing and the arguments lack it. Standard input is redirected so a newline can
                // be written to the child. No shell is used, and the working directory is the
                // installation folder.
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        Arguments = $"--{ParentProcessService.ParentProcessIdCommandLineParameter} {this.environment!.ProcessId} " +
                                    $"--{ParentProcessService.ChildExitEventCommandLineParameter} {this.childExitEventName} " +
                                    this.commandLineArguments + (this.commandLineArguments.IndexOf("--IsUnitTesting", StringComparison.OrdinalIgnoreCase) >= 0 ? string.Empty :
                                                                 Diagnostic.IsUnitTesting ? " --IsUnitTesting" : string.Empty),
                        CreateNoWindow = !isRedirectedOutput && !Diagnostic.IsDiagnosticEnabled,
                        WindowStyle = isRedirectedOutput ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                        RedirectStandardInput = true,
                        WorkingDirectory = this.applicationPath!.InstallationBinaryPath,
                        UseShellExecute = false,
                        FileName = this.processName
                    }
                };

                // Start throws, for example for a missing file, and the exception propagates to
                // the caller.
                process.Start();

                return process;
            }

            private void processWatchdog()
            {
                this.logDebug($"Running watchdog for process {this.processName}:{this.process?.Id ?? 0}");

                while (this.process != null)
                {
                    // The process handle is wrapped without taking ownership (false), so index 0
                    // means the child exited, 1 the child exit event and 2 the service exit event.
                    // WaitAny returns the lowest index when several are signalled.
                    var waitHandleIndex =
                        WaitHandle.WaitAny(new WaitHandle[]
                                           {
                                               new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(this.process.Handle, false) },
                                               this.childExitEvent!,
                                               this.serviceExitEvent!
                                           });

                    // Any index other than 0 is a stop request, so the child is not restarted.
                    if (waitHandleIndex != 0)
                        break;

                    this.logWarning("Restarting process " + this.processName);

                    // A child that ran under 5 seconds waits 4 seconds before restarting; for
                    // example, a child that ran 60 seconds waits 0.5 seconds.
                    if (this.process.ExitTime.Subtract(this.process.StartTime).TotalSeconds < 5.0) // avoid rapid winding loop
                        Thread.Sleep(4000);
                    else
                        Thread.Sleep(500); // give OS some time to release resources?

                    // Null if shutdown began during the pause, which ends the loop.
                    this.process = this.startMicroServiceProcess();
                }

                this.logDebug($"Sending terminate signal to process {this.processName}:{this.process?.Id ?? 0}");

                try
                {
                    // Send a return to smooth child console IO

                    this.process?.StandardInput.WriteLine();
                    this.process?.StandardInput.Flush();
                }
                catch
                {
                    // ignored
                }

                this.logDebug($"Waiting for exit for process {this.processName}:{this.process?.Id ?? 0}");

                try
                {
                    // Waits up to 5 seconds for the child to exit after the newline and the exit
                    // event.
                    this.process?.Refresh();
                    this.process?.WaitForExit(5000);
                }
                finally
                {
                    // Runs even if waiting throws, so Deactivate's count of terminated processes
                    // still reaches the total.
                    this.terminatedAction(this);
                }

                this.logDebug("Watchdog terminated for process " + this.processName);
            }

            public override string ToString()
            {
                return this.processName + " " + this.commandLineArguments;
            }

            public void Dispose()
            {
                this.childExitEvent?.Dispose();
                this.serviceExitEvent?.Dispose();
                this.process?.Dispose();
            }
        }
    }
}
