/*
 * Implements IEnvironment with settable properties that start with the real values of the current
 * machine, process and user, so callers can override them. ExitProcess does nothing, and ExitCode
 * is only stored.
 */
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.environment;

public sealed class EnvironmentSimulationService : Service, IEnvironment, IFeature
{
	/// <summary>
	/// Computed on each read from the app domain's target framework name.
	/// </summary>
	public Version RuntimeVersion => new FrameworkName(AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName).Version;

	public int ExitCode { get; set; }

	public void ExitProcess()
	{
	}

	public string HostName { get; set; } = Environment.MachineName.ToUpper();

	/// <summary>
	/// Resolves localhost through DNS when the service is constructed.
	/// </summary>
	public string DnsHostName { get; set; } = System.Net.Dns.GetHostEntry("localhost").HostName;

	public string ProcessName { get; set; } = Process.GetCurrentProcess().ProcessName;

	public int ProcessId { get; set; } = Process.GetCurrentProcess().Id;

	/// <summary>
	/// The user name is stored lowercased, while the domain and host names are stored uppercased.
	/// </summary>
	public string UserName { get; set; } = Environment.UserName.ToLower();

	public string UserDomainName { get; set; } = Environment.UserDomainName.ToUpper();

	public bool UserInteractive { get; set; } = Environment.UserInteractive;

	public bool IsUnixPlatform { get; set; } = Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix;

	public int AppDomainId { get; set; } = AppDomain.CurrentDomain.Id;

	public bool HasConsole { get; set; } = Process.GetCurrentProcess().MainWindowHandle != IntPtr.Zero;
}
