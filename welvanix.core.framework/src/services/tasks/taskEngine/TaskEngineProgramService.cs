using System;
using System.Diagnostics;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.threads;

namespace welvanix.core.framework.services.tasks.taskEngine
{
	public sealed class TaskEngineProgramService : Service, IProgram
	{
		private readonly ManualResetEvent shutdownEvent = new ManualResetEvent(false);

		[InjectedService(RunLevel.Load)]
		private IEnvironment environment;

		[InjectedService(RunLevel.Load)]
		private IApplicationConfiguration applicationConfiguration;

		[InjectedService(RunLevel.Load)]
		private IThreadCreator threadCreator;

		public bool IsServiceProgram => false;

		/// <summary>
		/// Sets the event that Run waits on. When enabled by configuration and the process name
		/// starts with "welvanix.", it also starts a watchdog thread that ends the process hard
		/// after the configured seconds (5 by default).
		/// </summary>
		public void InitiateShutdown()
		{
			try
			{
				this.shutdownEvent.Set();
			}
			catch (Exception ex)
			{
				this.LogWarning($"Failed to signal shutdown event ({ex.Message}). Continuing shutdown processing ...");
			}

			if (this.applicationConfiguration.GetValue("process.forceExit.enabled", false) &&
			    Process.GetCurrentProcess().ProcessName.StartsWith(@"welvanix.", StringComparison.OrdinalIgnoreCase))
			{
				this.threadCreator.StartThread(() =>
				{
					Thread.Sleep(
						this.applicationConfiguration.GetValue("process.forceExit.seconds", 5) * 1000);
					this.LogDiagnostic("Forced process termination!");
					// The exit code -1 marks the forced exit.
					this.environment.ExitCode = -1;
					this.environment.ExitProcess();
				},
				true,
				ThreadPriority.Normal,
				false,
				"TaskEngine force process exit");
			}
		}

		protected override void Run()
		{
			base.Run();

			// Wait for service shutdown.
			this.shutdownEvent.WaitOne();
		}

		protected override void Exit()
		{
			base.Exit();

			this.shutdownEvent.Dispose();
		}
	}
}
