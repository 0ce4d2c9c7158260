/*
 * Adapts file-system paths to the resource scanner: it opens an impersonated connection, lists
 * children, fills each resource's name, properties and ACL, classifies object types and records
 * scan errors. The private helpers sort paths into three kinds: a bare server (\\srv), a share
 * (\\srv\share) and anything else. GetChildrenObjects, FillResource and GetObjectType each branch
 * on that split. Shares listed by GetChildrenObjects carry their share record in NativeObject, so
 * FillResource can reuse it instead of querying the server again.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.interfaces.connector;
#endregion

namespace welvanix.technologies.fileSystem.connector {

	public sealed class FileSystemTechnologyResourceConnector : ITechnologyResourceConnector
	{

		#region Private Fields

		/// <summary>
		/// Cached login type. -1 means not yet read; any value of zero or more is reused as is.
		/// </summary>
		private int loginType = - 1;

		#endregion

		#region Public Methods

		public string GetNormalUri(string uri)
		{
			return UncPathExtension.ToNormalPath(uri);
		}

		public IDisposable OpenResourceConnection(ServiceManager serviceManager, ResourceConnectionScope scope, string uri, int loginCredentialId)
		{
			// The first call reads "loginTypes.resourceScan" (default "Interactive") and converts
			// it with LoginTypes.ToLoginType. Later calls keep the cached value, so a
			// configuration change after the first connection is not picked up.
			loginType = loginType < 0 ? LoginTypes.ToLoginType(((IConfigurationHandler) serviceManager.GetFeature<IApplicationConfiguration>(true)).GetValue("loginTypes.resourceScan", "Interactive")) : loginType;
			// The IDisposable returned by Impersonate for the given credential is handed back as
			// the connection.
			return serviceManager.GetFeature<IThreadCredentialImpersonation>(true).Impersonate(loginCredentialId, loginType, true, true);
		}

		public void InitializeScanResource(ServiceManager serviceManager, IDisposable resourceConnection, ScanResourceData scanResource)
		{
			// Do nothing for file system

		}

		public LanguageStringData[] GetObjectScanWarnings(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, int scanDepth)
		{
			return Array.Empty<LanguageStringData>();
		}

		public ScanResourceData[] GetChildrenObjects(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource)
		{
			IFileSystem fileSystem = serviceManager.GetFeature<IFileSystem>(true);
			List<ScanResourceData> childrenObjects = new List<ScanResourceData>();

			// If this is a file server we need to return all shares ...
			if (parameter.EntryPoint.ScanConfiguration.ReadEntryPoints || isFileServerUri(scanResource.Uri))
			{
				// Shares are listed when the entry point asks to read entry points or the URI is a
				// bare server. With ReadEntryPoints set, each share is a non-folder at depth 0;
				// otherwise it is a folder at the parent's own depth, not depth + 1.
				foreach (FileSystemShareInformationData shareInfo in fileSystem.GetShares(scanResource.Uri))
				{
					ScanResourceData childScanResource = new ScanResourceData
					{
						Uri = shareInfo.Uri,
						SiteId = scanResource.SiteId,
						IsFolder = !parameter.EntryPoint.ScanConfiguration.ReadEntryPoints,
						Depth = parameter.EntryPoint.ScanConfiguration.ReadEntryPoints ? 0 : scanResource.Depth,
						Id = -1L,
						NativeObject = shareInfo,
					};
					childrenObjects.Add(childScanResource);
				}
				return childrenObjects.ToArray();
			}

			// else return all sub folder ...
			foreach (FileSystemEntryInformationData entryInfo in fileSystem.GetEntries(scanResource.Uri, "*.*", SearchOption.TopDirectoryOnly, true, true))
			{
				// Only scan selected types ...
				if (!entryInfo.IsFolder && !parameter.EntryPoint.ScanConfiguration.ReadDocumentPermissions) continue;

				// ... and add child object to scan
				ScanResourceData childScanResource = new ScanResourceData
				{
					Uri = entryInfo.PathName,
					SiteId = scanResource.SiteId,
					IsFolder = entryInfo.IsFolder,
					Depth = scanResource.Depth + 1,
				};
				childrenObjects.Add(childScanResource);
			}

			// Non-share children sit one level deeper. Files are included only when
			// ReadDocumentPermissions is set; otherwise only folders are returned.
			return childrenObjects.ToArray();
		}

		public void FillResource(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ref ResourceData resource)
		{
			IFileSystem fileSystem = serviceManager.GetFeature<IFileSystem>(true);

			// retrieve share specific informations
			FileSystemShareInformationData shareInfo = scanResource.NativeObject as FileSystemShareInformationData;
			// Only a share URI needs share data. When no record came in NativeObject, the share is
			// looked up by name on its server, compared case-insensitively.
			bool isShareUri = this.isShareUri(scanResource.Uri);
			if (isShareUri && shareInfo == null)
			{
				string shareName = scanResource.Uri.GetUncPathShareName();
				try
				{
					shareInfo = fileSystem.GetShares(scanResource.Uri.GetUncPathServerName())
						.FirstOrDefault(s => s.Name.Equals(shareName, StringComparison.OrdinalIgnoreCase));
				}
				catch (Exception exception)
				{
					// A failed lookup is logged and not rethrown, so the resource is still filled,
					// with an empty description and no share properties.
					serviceManager.GetFeature<ILogger>(true).Error(GetType().Name, "Failed to get share information: " + exception.Message);
				}
			}

			// fill in data structure
			resource.Description = shareInfo?.Description ?? string.Empty;
			// When Path.GetFileName yields empty, for example for a path ending in a separator,
			// the full URI becomes the name.
			resource.Name = Path.GetFileName(scanResource.Uri);
			if (string.IsNullOrEmpty(resource.Name))
				resource.Name = scanResource.Uri;
			// Server URIs skip both branches, so resource.Acl keeps whatever the caller passed in.
			// Afterwards AclFlags is 32 for no ACL, 16 for an ACL without entries, else 0.
			if (isShareUri)
			{
				List<PropertyData> resourceProperties = new List<PropertyData>();
				if (shareInfo != null)
				{
					// MaxUses of zero or less is shown as "unlimited". Without share data the
					// properties array is empty, not null.
					resourceProperties.Add(new PropertyData { Name = "MaxUses",    Values = new [] {shareInfo.MaxUses > 0 ? shareInfo.MaxUses.ToString() : "unlimited"}});
					if (!string.IsNullOrEmpty(shareInfo.LocalPath))
						resourceProperties.Add(new PropertyData { Name = "LocalPath", Values = new [] {shareInfo.LocalPath}});
				}
				resource.Properties = resourceProperties.ToArray();

				// -- ACL
				resource.Acl = fileSystem.GetDirectorySecurity(scanResource.Uri) ?? new AccessControlListData();
				// Share ACEs are appended to the directory ACEs through Union, which drops
				// duplicates under the entry type's equality. A null ACL or ACE list on either
				// side counts as empty.
				resource.Acl.Aces = (resource.Acl.Aces ?? Array.Empty<AccessControlListEntryData>()).Union(fileSystem.GetShareSecurity(scanResource.Uri)?.Aces ?? Array.Empty<AccessControlListEntryData>()).ToArray();

			}
			else if (!isFileServerUri(scanResource.Uri))
			{
				// -- ACL: load security either as file or as directory only when scanning items
				resource.Acl = scanResource.IsFolder ? fileSystem.GetDirectorySecurity(scanResource.Uri) : fileSystem.GetFileSecurity(scanResource.Uri);

			}

			// calculate access control flags
			resource.AclFlags = resource.Acl == null ? 32L
				: resource.Acl.Aces == null || resource.Acl.Aces.Length == 0 ? 16L
				: 0L;
		}

		public bool HandleScanError(ServiceManager serviceManager, IDisposable resourceConnection, ResourceData resource, Exception exception)
		{
			serviceManager.GetFeature<ILogger>(true).Error("ResourceScanTaskExecutor",
				exception is UnauthorizedAccessException ? "Access denied to " + resource.Uri : "Error while retrieving object children: " + exception.Message);

			// The native code is taken from a Win32Exception, is 5 for UnauthorizedAccessException
			// and is 0 otherwise.
			int nativeErrorCode = exception is Win32Exception win32Exception ? win32Exception.NativeErrorCode
				: exception is UnauthorizedAccessException ? 5
				: 0;

			// Errors.Add's result is assigned back to resource.Errors.
			resource.Errors = resource.Errors.Add(new MessageData {
				Message = 130.ToLanguageString(exception.Message),
				NativeMessage = exception.Message,
				NativeCode = nativeErrorCode,
				TechnologyId = resource.TechnologyId
			});
			return true;
		}

		public int GetObjectType(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ResourceData resource)
		{
			// Checked in this order: bare server 0x40000001, share 0x40000010, then folder
			// 0x40000020 or file 0x20000000.
			if (isFileServerUri(scanResource.Uri))
				return 0x40000001;
			if (isShareUri(scanResource.Uri))
				return 0x40000010;
			return scanResource.IsFolder ? 0x40000020 : 0x20000000;
		}

		public TechnologyConfigurationData GetTechnologyConfiguration(ServiceManager serviceManager, IDisposable resourceConnection, SystemEntryPointData parameterEntryPoint)
		{
			return new TechnologyConfigurationData();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// True only for a bare server, with no backslash after the leading \\. "\\srv" matches;
		/// "\\srv\share" does not.
		/// </summary>
		private bool isFileServerUri(string uri)
		{
			string cleanUri = uri.ToNormalPath();
			return cleanUri.StartsWith(@"\\", StringComparison.Ordinal)
				   && cleanUri.IndexOf('\\', 2) < 0;
		}

		/// <summary>
		/// "\\srv\share" splits into two non-empty parts and matches. "\\srv\share\dir" gives three
		/// parts and "\\srv" gives one.
		/// </summary>
		private bool isShareUri(string uri)
		{
			string cleanUri = uri.ToNormalPath();
			return cleanUri.StartsWith(@"\\", StringComparison.Ordinal)
				   && cleanUri.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries).Length == 2;
		}

		#endregion
	}
}
