/*
 * Writes one startup log entry that describes the host, runtime, process, application names and
 * build information of the entry assembly. Each value is read through getValue, so a failing
 * service or property prints n/a instead of stopping initialization.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;

namespace welvanix.core.framework.services.environment;

public sealed class EnvironmentLogService : Service
{
	[InjectedService(RunLevel.Load)]
	#pragma warning disable CS0649 // Field is never assigned to, and will always have its default value null
	private IApplicationInfo applicationInfo;
	
	[InjectedService(RunLevel.Load)]
	private IEnvironment environment;
	
	[InjectedService(RunLevel.Load)]
	private ICommandLine commandLine;
	
	[InjectedService(RunLevel.Load)]
	private IBuildInformation buildInformation;
	#pragma warning restore CS0649 // Field is never assigned to, and will always have its default value null
	
	protected override void Initialize()
	{
		base.Initialize();

		// When the service manager has a name, it is used in the heading line instead of the
		// application name.
		LogInfo("Starting up " + (ServiceManager.Name ?? applicationInfo.ApplicationName) + ":" + Environment.NewLine +
			string.Format("  Host:               {0}{1}", getValue(() => environment.DnsHostName, "n/a"), Environment.NewLine) +
			string.Format("  OS Version:         {0}{1}", getValue(() => Environment.OSVersion, "n/a"), Environment.NewLine) +
			string.Format("  CPU-Count:          {0}{1}", getValue(() => Environment.ProcessorCount, "n/a"), Environment.NewLine) +
			string.Format("  Platform:           {0}{1}", getValue(() => Environment.Is64BitProcess ? "64bit (amd64)" : "32bit (x86)", "n/a"), Environment.NewLine) +
			string.Format("  Runtime:            {0}{1}", getValue(() => environment.RuntimeVersion, "n/a"), Environment.NewLine) +
			string.Format("  Process-Name:       {0}{1}", getValue(() => environment.ProcessName, "n/a"), Environment.NewLine) +
			string.Format("  Process-Id:         {0}{1}", getValue(() => environment.ProcessId, "n/a"), Environment.NewLine) +
			string.Format("  Command line args:  {0}{1}", getValue(() => string.Join(" ", commandLine.Arguments), "n/a"), Environment.NewLine) +
			string.Format("  Company-Name:       {0}{1}", getValue(() => applicationInfo.CompanyName, "n/a"), Environment.NewLine) +
			string.Format("  Product-Name:       {0}{1}", getValue(() => applicationInfo.ProductName, "n/a"), Environment.NewLine) +
			string.Format("  Application-Name:   {0}{1}", getValue(() => applicationInfo.ApplicationName, "n/a"), Environment.NewLine) +
			string.Format("  Product Version:    {0}{1}", getValue(() => buildInformation.GetAssemblyProductVersion(Assembly.GetEntryAssembly() ?? GetType().Assembly), "n/a"), Environment.NewLine) +
			string.Format("  Product Release:    {0}{1}", getValue(() => buildInformation.GetAssemblyProductRelease(Assembly.GetEntryAssembly() ?? GetType().Assembly), "n/a"), Environment.NewLine) +
			string.Format("  Product Stage:      {0}{1}", getValue(() => buildInformation.GetAssemblyProductStage(Assembly.GetEntryAssembly() ?? GetType().Assembly), "n/a"), Environment.NewLine) +
			string.Format("  Product Build-Time: {0}", getValue(() => buildInformation.GetAssemblyBuildTime(Assembly.GetEntryAssembly() ?? GetType().Assembly), "n/a"))
		);
	}
	
	/// <summary>
	/// Catches any exception from the getter and returns fallbackValue instead; values come back as
	/// objects, so numbers and dates are formatted by string.Format.
	/// </summary>
	private object getValue(Func<object> getter, string fallbackValue)
	{
		try
		{
			return getter();
		}
		catch
		{
			return fallbackValue;
		}
	}
}
