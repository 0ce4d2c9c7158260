/*
 * Runs each task engine as its own process of the task engine executable from the installation
 * binary path, identified by its OS process id. Load builds, from this process's own command line,
 * the arguments passed on to every child. Each exit check refreshes the Process object first so
 * HasExited reflects the current state.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.interfaces.environment;

namespace welvanix.core.framework.services.tasks.taskEngine
{
	public sealed class TaskEngineProcessManagementService : TaskEngineManagementService<Process>
	{
		private string propagatedCommandLineArguments = string.Empty;
		[InjectedService(RunLevel.Activate)] private IApplicationPath applicationPathService;
		[InjectedService(RunLevel.Load)] private ICommandLine commandLine;

		protected override bool HasEngineHostExited(Process engineHost)
		{
			engineHost.Refresh();
			return engineHost.HasExited;
		}

		protected override void ShutdownEngine(Process engineHost)
		{
		}

		protected override int GetEngineHostId(TaskEngineRegistryEntryData entry)
		{
			return entry.ProcessId;
		}

		protected override int GetEngineHostId(Process engineHost)
		{
			return engineHost.Id;
		}

		protected override void KillEngineHost(Process engineHost)
		{
			// Process.Kill throws on an exited process, so the state is checked first.
			if (!HasEngineHostExited(engineHost))
			{
				engineHost.Kill();
			}
		}

		protected override Process CreateEngineHost()
		{
			// With process id 1234 and propagated "--Verbose" the arguments are "--ParentProcessId
			// 1234 --Verbose". " --IsUnitTesting" is appended only in unit testing and only when
			// not already propagated. The window is hidden unless diagnostics are enabled.
			return Process.Start(new ProcessStartInfo
			{
				CreateNoWindow = !Diagnostic.IsDiagnosticEnabled,
				WindowStyle = ProcessWindowStyle.Hidden,
				FileName = Path.Combine(applicationPathService.InstallationBinaryPath, "welvanix.core.services.taskEngine.exe"),
				Arguments = "--ParentProcessId " + this.environment.ProcessId + " " + propagatedCommandLineArguments +
					((propagatedCommandLineArguments.IndexOf("--IsUnitTesting", StringComparison.OrdinalIgnoreCase) >= 0) ? string.Empty : (Diagnostic.IsUnitTesting ? " --IsUnitTesting" : string.Empty))
			});
		}

		protected override bool WaitForEngineHostExit(Process engineHost, int milliSeconds)
		{
			return engineHost.WaitForExit(milliSeconds);
		}

		protected override void Load()
		{
			List<string> arguments = new List<string>();
			string[] commandLineArgs = commandLine.Arguments;
			// Element 0 is never propagated.
			for (int i=1; i<commandLineArgs.Length; i++)
			{
				// These switches are dropped together with the value that follows each; every
				// child gets its own --ParentProcessId at start.
				if ((commandLineArgs[i].Equals("--ParentProcessId", StringComparison.OrdinalIgnoreCase)) || (commandLineArgs[i].Equals("--ChildExitEventName", StringComparison.OrdinalIgnoreCase)))
				{
					i++;
				}
				else
				{
					arguments.Add(commandLineArgs[i]);
				}
			}
			// Switches starting with "--" pass unchanged; other values with a space or tab after
			// the first character are quoted, so ["--Name", "my task"] becomes --Name "my task".
			propagatedCommandLineArguments = string.Join(" ", arguments.Select(cla=> (cla.StartsWith("--", StringComparison.OrdinalIgnoreCase)) ? cla : (((cla.IndexOfAny(new [] { ' ', '\t' }) > 0) ? "\"" + cla + "\"" : cla))));

			base.Load();
		}
	}
}
