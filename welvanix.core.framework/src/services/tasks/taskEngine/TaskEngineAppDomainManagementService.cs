/*
 * Hosts each task engine in a new AppDomain of this process, running the task engine executable
 * inside it, and uses the domain id as the engine host id. The exit checks here always report
 * false, so the base class's removal always unloads the domain.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;

namespace welvanix.core.framework.services.tasks.taskEngine
{
	public sealed class TaskEngineAppDomainManagementService : TaskEngineManagementService<AppDomain>
	{
		protected override bool HasEngineHostExited(AppDomain engineHost)
		{
			return false;
		}

		protected override void ShutdownEngine(AppDomain engineHost)
		{
		}

		protected override int GetEngineHostId(TaskEngineRegistryEntryData entry)
		{
			return entry.AppDomainId;
		}

		protected override int GetEngineHostId(AppDomain engineHost)
		{
			return engineHost.Id;
		}

		protected override void KillEngineHost(AppDomain engineHost)
		{
			LogDebug("AppDomain KillEngineHost");
			AppDomain.Unload(engineHost);
		}

		protected override AppDomain CreateEngineHost()
		{
			AppDomain engineAppDomain = AppDomain.CreateDomain("teu" + Guid.NewGuid());

			// ExecuteAssembly blocks until the engine's entry point returns, so it runs on its own
			// task and the domain is returned at once. Start errors are only logged; the base
			// class then waits for the engine's registration and kills the host if none arrives.
			new Task(() =>
			{
				try
				{
					engineAppDomain.ExecuteAssembly(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "welvanix.core.services.taskEngine.exe"));
				}
				catch (Exception ex)
				{
					LogError("Failed to start new task engine AppDomain: " + ex.Message);
				}
			}).Start();

			return engineAppDomain;
		}

		protected override bool WaitForEngineHostExit(AppDomain engineHost, int milliSeconds)
		{
			return false;
		}
	}
}
