/*
 * Samples the process's CPU usage and private memory on each interval tick; the handler is
 * registered in Load and removed in Exit.
 */
using System;
using System.Diagnostics;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;

namespace welvanix.core.framework.services.environment;

public sealed class ProcessResourceInformationService : Service, IProcessResourceInformation, IFeature
{
	private readonly Process currentProcess = Process.GetCurrentProcess();
	/// <summary>
	/// MinValue marks that no earlier sample exists, so the first tick only records processor time
	/// and leaves ProcessCpuUsage at 0.
	/// </summary>
	private TimeSpan lastProcessorTime = TimeSpan.MinValue;

	[InjectedService(RunLevel.Load)] 
	private IIntervalElapsed intervalElapsed = null!;

	private int intervalHandle;

	public int ProcessCpuUsage { get; private set; }

	public long ProcessMemory { get; private set; }

	protected override void Load()
	{
		base.Load();
		intervalHandle = intervalElapsed.RegisterIntervalElapsedHandler(5, updateCounter);
	}

	protected override void Exit()
	{
		intervalElapsed.UnregisterIntervalElapsedHandler(intervalHandle);
		base.Exit();
	}

	private void updateCounter(DateTime lastIntervalTime, DateTime currentIntervalTime)
	{
		var timeSpan = currentIntervalTime.Subtract(lastIntervalTime);
		// Refresh is needed because Process caches its values after the first read.
		currentProcess.Refresh();

		if (timeSpan.TotalSeconds > 0 && lastProcessorTime >= TimeSpan.Zero)
		{
			// This is the share of all cores used over the interval, capped at 100: 2 s of CPU
			// time in a 10 s interval on 4 cores gives 100 * 2 / 40 = 5.
			ProcessCpuUsage = Convert.ToInt32(
				Math.Min(
					100,
					Math.Round(100 * ((currentProcess.TotalProcessorTime - lastProcessorTime).TotalSeconds / (timeSpan.TotalSeconds * Environment.ProcessorCount)))));
		}

		ProcessMemory = currentProcess.PrivateMemorySize64;

		lastProcessorTime = currentProcess.TotalProcessorTime;
	}
}
