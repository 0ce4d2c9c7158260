/*
 * Reports the build time, product version, release and stage of assemblies, caching each build
 * time per assembly. The Executing variants pass the calling assembly to the matching per-assembly
 * method.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.environment;

namespace welvanix.core.framework.services.environment;

public sealed class BuildInformationService : Service, IBuildInformation
{
	private readonly ConcurrentDictionary<Assembly, DateTime> assemblyBuildTimes = new ConcurrentDictionary<Assembly, DateTime>();

	public DateTime GetAssemblyBuildTime(Assembly assembly)
	{
		// Under concurrent calls GetOrAdd may run the factory more than once for the same
		// assembly, but only one value is stored and returned.
		return assemblyBuildTimes.GetOrAdd(assembly, (Assembly a) =>
		{
			var nativeModuleBaseAddress = Marshal.GetHINSTANCE(a.ManifestModule);
			int secondsSince1970;

			if (nativeModuleBaseAddress == new IntPtr(-1))
			{
				// Mono maps no native image (GetHINSTANCE gives -1): the same PE header field is read from the file.
				var image = File.ReadAllBytes(a.Location);
				// Offset 0x3c of a PE image holds the offset of the PE header; the 32-bit link
				// timestamp sits 8 bytes past it, counted as seconds since 1970 UTC.
				secondsSince1970 = BitConverter.ToInt32(image, BitConverter.ToInt32(image, 0x3c) + 8);
			}
			else
			{
				int peHeader = Marshal.ReadInt32(nativeModuleBaseAddress, 0x3c);
				secondsSince1970 = Marshal.ReadInt32(nativeModuleBaseAddress, peHeader + 8);
			}
			DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// Converting from UTC to UTC leaves the value unchanged, so the result is a UTC
			// DateTime.
			return TimeZoneInfo.ConvertTimeFromUtc(epoch.AddSeconds(secondsSince1970), TimeZoneInfo.Utc);
		});
	}
	
	public string GetAssemblyProductVersion(Assembly assembly)
	{
		var aName = assembly.GetName().Version;
		// The major version is read as a two-digit year, so version 24.3.117 gives "2024.3.117".
		return $"20{aName.Major}.{aName.Minor}.{aName.Build}";
	}

	public string GetAssemblyProductRelease(Assembly assembly)
	{
		// Returns an empty string, not null, when the assembly has no such attribute.
		return getAttribute<AssemblyProductReleaseAttribute>(assembly)?.Release ?? string.Empty;
	}

	public string GetAssemblyProductStage(Assembly assembly)
	{
		return getAttribute<AssemblyProductStageAttribute>(assembly)?.Stage ?? string.Empty;
	}

	public DateTime GetExecutingAssemblyBuildTime()
	{
		return GetAssemblyBuildTime(Assembly.GetCallingAssembly());
	}

	public string GetExecutingAssemblyProductVersion()
	{
		return GetAssemblyProductVersion(Assembly.GetCallingAssembly());
	}

	public string GetExecutingAssemblyProductRelease()
	{
		return GetAssemblyProductRelease(Assembly.GetCallingAssembly());
	}

	public string GetExecutingAssemblyProductStage()
	{
		return GetAssemblyProductStage(Assembly.GetCallingAssembly());
	}

	private TAttribute getAttribute<TAttribute>(Assembly assembly) where TAttribute: class
	{
		return assembly.GetCustomAttributes(typeof(TAttribute)).OfType<TAttribute>().FirstOrDefault();
	}
}
