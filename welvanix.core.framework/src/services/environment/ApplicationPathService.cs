/*
 * Computes the machine-wide data, configuration, log and temp folders from the company, product
 * and application id given by IApplicationInfo, and creates each of them. On non-Unix systems it
 * also grants the Everyone group full access to each folder. Configure sets
 * MachineConfigurationPath, which GetUserConfigurationPath builds on, so per-user folders can only
 * be resolved after Configure has run. Per-user folder names come from a hash of the user name.
 */
using System.IO;
using System.Security.Principal;
using System.Text;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants;
using welvanix.core.framework.constants.io;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using System;
using System.Linq;
using welvanix.core.framework.data.io;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.io;

namespace welvanix.core.framework.services.environment;

public sealed class ApplicationPathService : Service, IApplicationPath, IFeature
{
	/// <summary>
	/// Access mask that is both looked for and granted for the Everyone group on each created
	/// directory.
	/// </summary>
	private const int FileSystemFullAccess = 2032127;

	public string InstallationBinaryPath { get; private set; }
	public string InstallationConfigurationPath { get; private set; }
	public string MachineDataRootPath { get; private set; }
	public string MachineConfigurationPath { get; private set; }
	public string MachineLogPath { get; private set; }
	public string MachineTempPath { get; private set; }

	[InjectedService(RunLevel.Configure)]
	#pragma warning disable CS0649 // Field is never assigned to, and will always have its default value null
	private IHashing hashing;
	
	[InjectedService(RunLevel.Configure)]
	private IApplicationInfo applicationInfo;
	
	[InjectedService(RunLevel.Configure)]
	private IEnvironment environment;
	
	[InjectedService(RunLevel.Configure)]
	private IFileSystem fileSystem;
	#pragma warning restore CS0649 // Field is never assigned to, and will always have its default value null

	public string GetUserConfigurationPath(string userName)
	{
		// The hash is Base64-encoded, cut to its first 16 characters and lowercased, so it must
		// encode to at least 16 characters; equal hashes give equal folder names.
		var userDirectory = new StringBuilder(Convert.ToBase64String(hashing.GenerateHash(userName)).Substring(0, 16).ToLower());
		char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

		// Base64 output can contain '/', which is an invalid file name character; each invalid
		// character becomes 'A' plus its index in the platform's invalid character array.
		for (int i = 0; i < userDirectory.Length; i++)
		{
			int invalidIndex = Array.IndexOf(invalidFileNameChars, userDirectory[i]);

			if (invalidIndex >= 0)
			{
				userDirectory[i] = (char) ('A' + invalidIndex);
			}
		}

		var userConfigurationPath = Path.Combine(MachineConfigurationPath, userDirectory.ToString());
		createDirectory(userConfigurationPath);

		return userConfigurationPath;
	}

	public string GetCurrentUserConfigurationPath()
	{
		return GetUserConfigurationPath(environment.UserDomainName + @"\" + environment.UserName);
	}

	protected override void Configure()
	{
		base.Configure();

		// Falls back to the app domain base directory when GetDirectoryName of the assembly
		// location returns null.
		InstallationBinaryPath = Path.GetDirectoryName(GetType().Assembly.Location) ?? AppDomain.CurrentDomain.BaseDirectory;
		InstallationConfigurationPath = Path.Combine(InstallationBinaryPath, "etc");

		if (environment.IsUnixPlatform)
		{
			// Unix folders sit under /var, /etc, /var/log and /tmp, each below company and
			// product; every folder except the data root adds the application id as its last
			// segment.
			MachineDataRootPath = Path.Combine(Path.DirectorySeparatorChar + "var", applicationInfo.CompanyName, applicationInfo.ProductName);
			MachineConfigurationPath = Path.Combine(Path.DirectorySeparatorChar + "etc", applicationInfo.CompanyName, applicationInfo.ProductName);
			MachineConfigurationPath = Path.Combine(
				MachineConfigurationPath, applicationInfo.ApplicationId);
			MachineLogPath = Path.Combine(Path.DirectorySeparatorChar + "var", "log", applicationInfo.CompanyName, applicationInfo.ProductName, applicationInfo.ApplicationId);
			MachineTempPath = Path.Combine(Path.DirectorySeparatorChar + "tmp", applicationInfo.CompanyName, applicationInfo.ProductName, applicationInfo.ApplicationId);
		}
		else
		{
			string commonApplicationDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

			if (commonApplicationDataFolder.Contains('/'))
			{
				//It looks like that we are on an Unix platform even if it was detected otherwise (see IsUnixPlatform).
				//To make this work in any case we return a nice default, e.g. ProgramData on Windows.
				//Otherwise we would crash with an error.
				commonApplicationDataFolder = Environment.GetEnvironmentVariable("ProgramData") ?? "C:\\ProgramData";
			}
			// While Diagnostic.IsUnitTesting is set and IndexOf finds "UnitTest" at no position
			// past 0, the product folder gets a UnitTest_ prefix.
			MachineDataRootPath = Path.Combine(commonApplicationDataFolder, applicationInfo.CompanyName, (Diagnostic.IsUnitTesting && applicationInfo.ProductName.IndexOf("UnitTest", StringComparison.OrdinalIgnoreCase) <= 0 ? "UnitTest_" : string.Empty) + applicationInfo.ProductName);
			// These folders have no application id segment, so every application of the same
			// company and product shares them.
			MachineConfigurationPath = Path.Combine(MachineDataRootPath, "etc");
			MachineLogPath = Path.Combine(MachineDataRootPath, "log");
			MachineTempPath = Path.Combine(MachineDataRootPath, "temp");
		}

		createDirectory(MachineDataRootPath);
		createDirectory(MachineConfigurationPath);
		createDirectory(MachineLogPath);
		createDirectory(MachineTempPath);
	}

	/// <summary>
	/// Creates the directory with its parents. On non-Unix it then adds an inheriting full-access
	/// allow entry for Everyone unless a matching one exists, and it swallows any error from that
	/// step so the directory stays as created.
	/// </summary>
	private void createDirectory(string path)
	{
		fileSystem.CreateDirectory(path, true);

		if (!environment.IsUnixPlatform)
		{
			try
			{
				var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null).ToString();
				var acl = fileSystem.GetDirectorySecurity(path);
				
				// A match needs the Everyone SID, an allow entry whose mask holds every bit of
				// FileSystemFullAccess, and both object and container inheritance; a null ACL or
				// entry list also triggers the change.
				if (acl?.Aces == null || acl.Aces.Any((ace) => ace.AccountReference.Type == AccountReferenceTypes.SidType && ace.AccountReference.Id.Equals(everyoneSid, StringComparison.OrdinalIgnoreCase) && ace.IsAllow && int.TryParse(ace.AccessMask, out var accessMask) && (accessMask & FileSystemFullAccess) == FileSystemFullAccess && ace.IsObjectInherit && ace.IsContainerInherit) == false)
				{
					fileSystem.ChangeDirectorySecurity(path, null, null, new []{new AccessControlListEntryData{AccountReference = everyoneSid.ToAccountReference(AccountReferenceTypes.SidType), Rights = FileSystemFullAccess.ToString(), AccessType = AccessControlListEntryTypes.AllowType, HierarchyFlags = ((byte)(SimpleHierarchyFlags.ThisFolder | SimpleHierarchyFlags.SubFolders | SimpleHierarchyFlags.Files)).ToHierarchyFlags()}}, null);
				}
			}
			catch
			{
				// ignored.
			}
		}
	}
}
