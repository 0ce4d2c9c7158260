/*
 * Scans the local groups and users of Windows servers as a small tree of URIs: a server '/server',
 * its folders '/server/groups' and '/server/users', and one leaf per account under them.
 * OpenResourceConnection impersonates a credential with a login type read once from configuration
 * and kept in the loginType field. InitializeScanResource attaches a ResourceData with a
 * privilege-based ACL to a server-level resource. GetChildrenObjects lists the two folders and
 * then their accounts, and FillResource copies name, ACL, type and properties from whatever
 * NativeObject those steps left. An exception raised while scanning is stored in NativeObject so
 * that FillResource rethrows it.
 */
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using welvanix.technologies.core;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.resource;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.fileSystem.constants;
using welvanix.core.framework.interfaces.configuration;
using System;
using System.Collections.Generic;
using System.Linq;


namespace welvanix.technologies.fileSystem.connector
{
    public sealed class WindowsLocalAccountTechnologyResourceConnector
        : ITechnologyResourceConnector
    {
        #region Fields

        /// <summary>
        /// A value of -1 marks the login type as not yet resolved. OpenResourceConnection replaces
        /// it on its first call and reuses that value for the rest of this instance's lifetime, so
        /// configuration changes after the first connection are not picked up.
        /// </summary>
        private int loginType = -1;

        #endregion


        #region ITechnologyResourceConnector Implementation

        /// <summary>
        /// Returns a normal uri string from the argument uri.
        /// </summary>
        /// <param name="uri">Uri text</param>
        public string GetNormalUri(string uri)
        {
            // The URI is returned unchanged, so '/srv01/' and '/srv01' stay distinct, and
            // isServerUri and FillResource still see any trailing slash.
            return uri;
        }

        /// <summary>
        /// Opens the resource connection required for scanning the target resource.
        /// </summary>
        /// <param name="serviceManager">Service feature provider.</param>
        /// <param name="scope">Opened resource connection scope.</param>
        /// <param name="uri">Const uri string.</param>
        /// <param name="loginCredentialId">Login credential id for the targeted resource.</param>
        /// <returns>A resource connection object that should be used in technology connector methods.</returns>
        public IDisposable OpenResourceConnection(ServiceManager serviceManager
            , ResourceConnectionScope scope
            , string uri
            , int loginCredentialId)
        {
            // The 'loginTypes.resourceScan' setting, defaulting to 'Interactive', is read only
            // while loginType is still negative, and the converted result is cached. If the
            // conversion yields a negative number, the lookup repeats on the next call.
            loginType = loginType < 0 
                ? LoginTypes.ToLoginType(serviceManager.GetFeature<IApplicationConfiguration>().GetValue<string>("loginTypes.resourceScan", "Interactive")) 
                : loginType;

            // The object returned by the impersonation call is the resource connection that the
            // scan passes back into the other methods.
            return serviceManager.GetFeature<IThreadCredentialImpersonation>().Impersonate(loginCredentialId, loginType);
        }

        /// <summary>
        /// Initializes the argument scanResource's native object property value.
        /// </summary>
        /// <param name="serviceManager">Service feature provider.</param>
        /// <param name="resourceConnection">Current resource connection object.</param>
        /// <param name="scanResource">Scan resource data.</param>
        public void InitializeScanResource(ServiceManager serviceManager
            , IDisposable resourceConnection
            , ScanResourceData scanResource)
        {
            // Empty entries are dropped, so a leading separator adds no part. A server-level URI
            // splits into one part (the server name) and a folder URI into two.
            var scanUriParts = scanResource.Uri.Split(WindowsLocalAccountConstants.PathSeparator, StringSplitOptions.RemoveEmptyEntries);

            // Runs only for server-level resources that have no native object yet; folder and
            // account resources get theirs from GetChildrenObjects. A previously stored exception
            // also counts as present, so a failed server is not retried here.
            if (scanUriParts.Length == 1 && scanResource.NativeObject == null)
            {
                var localSecurityAuthority = serviceManager.GetFeature<ILocalSecurityAuthority>();

                try
                {
                    using (var serverConnection = localSecurityAuthority.ConnectServer(scanUriParts[0]))
                    {
                        var claimCache = serviceManager.GetFeature<IClaimCache>() as IClaimCache;
                        // The server name is turned into an account reference and looked up in the
                        // claim cache. A missing claim gives an empty account list rather than
                        // null, so the privilege query below still receives an array.
                        var claimId = claimCache.GetClaimId(scanUriParts[0].ToAccountReference());
                        var serverClaim = claimCache.GetClaim(claimId);
                        var serverAccountReferences = serverClaim?.AccountReferences ?? Array.Empty<AccountReferenceData>();

                        // Each entry pairs a privilege key with the accounts holding it, and every
                        // pair becomes one non-inherited ACE whose AccessMask and Rights are both
                        // that key. Example: a key held by two accounts yields two ACEs with the
                        // same key and different AccountReference values.
                        var localSecurityPrivileges = localSecurityAuthority.GetLocalSecurityPrivileges(serverConnection, serverAccountReferences);
                        var serverAccessControlListEntries = new List<AccessControlListEntryData>();

                        foreach (var privilegeAccountReferences in localSecurityPrivileges)
                        {
                            serverAccessControlListEntries.AddRange(privilegeAccountReferences.Value.Select(ar => new AccessControlListEntryData()
                            {
                                AccessMask = privilegeAccountReferences.Key,
                                Rights = privilegeAccountReferences.Key,
                                HierarchyFlags = 0,
                                IsInherited = false,
                                Purpose = 0,
                                AccessType = 0,
                                AccountReference = ar,
                            }));
                        }

                        // The ACL is marked protected, so nothing on the server object is
                        // presented as inherited. Properties is left null, and FillResource copies
                        // that null through.
                        scanResource.NativeObject = new ResourceData()
                        {
                            ObjectType = ObjectTypes.WindowsServer,
                            Name = scanUriParts[0],
                            Properties = null,
                            Acl = new AccessControlListData()
                            {
                                IsProtected = true,
                                TechnologyId = TechnologyIds.WindowsLocalUserManager,
                                Aces = serverAccessControlListEntries.ToArray(),
                            },
                            TechnologyId = TechnologyIds.WindowsLocalUserManager,
                        };
                    }
                }
                catch (Exception exception)
                {
                    // The exception is parked in NativeObject before rethrowing, so filling this
                    // resource later rethrows it instead of reporting an empty server.
                    scanResource.NativeObject = exception;
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets this folder's object warnings.
        /// </summary>
        /// <param name="serviceManager">Service feature provider.</param>
        /// <param name="resourceConnection">Current conncetion object.</param>
        /// <param name="parameter">Task parameter.</param>
        /// <param name="scanResource">Folder to get children objects.</param>
        /// <param name="scanDepth">Current scan depth.</param>
        /// <returns>Array of language string data.</returns>
        public LanguageStringData[] GetObjectScanWarnings(ServiceManager serviceManager
            , IDisposable resourceConnection
            , ResourceScanTaskParameter parameter
            , ScanResourceData scanResource
            , int scanDepth)
        {
            var localSecurityAuthority = serviceManager.GetFeature<ILocalSecurityAuthority>();
            var scanUriParts = scanResource.Uri.Split(WindowsLocalAccountConstants.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            // Only the server-level URI of a domain controller gets a warning; folder and account
            // URIs and non-controller servers get an empty array.
            if (scanUriParts.Length == 1 && localSecurityAuthority.IsDomainController(scanUriParts[0]))
            {
                return new[] { $"This server is a domain controller and does not have any local accounts".ToLanguageString() };
            }

            return new LanguageStringData[0];
        }

        /// <summary>
        /// Returns the children objects in form of scan results.
        /// </summary>
        /// <param name="serviceManager">Service feature provider.</param>
        /// <param name="resourceConnection">Current connection object.</param>
        /// <param name="parameter">Task parameter.</param>
        /// <param name="scanResource">Scan resource instance.</param>
        /// <returns>Array of scan results.</returns>
        public ScanResourceData[] GetChildrenObjects(ServiceManager serviceManager
            , IDisposable resourceConnection
            , ResourceScanTaskParameter parameter
            , ScanResourceData scanResource)
        {
            var localSecurityAuthority = serviceManager.GetFeature<ILocalSecurityAuthority>();
            var scanUriParts = scanResource.Uri.Split(WindowsLocalAccountConstants.PathSeparator, StringSplitOptions.RemoveEmptyEntries);

            // The number of URI parts selects the level: one part is a server and two parts is a
            // groups or users folder. Account URIs (three parts) and any other count fall through
            // to the empty result at the end.
            switch (scanUriParts.Length) 
            {
                // A domain controller fails this guard and, since no other case handles one part,
                // ends in the empty result, consistent with the warning from
                // GetObjectScanWarnings.
                case 1 when !localSecurityAuthority.IsDomainController(scanUriParts[0]):
                    try
                    {
                        using (var serverConnection = localSecurityAuthority.ConnectServer(scanUriParts[0]))
                        {
                            // Both account lists are fetched over one server connection before
                            // either folder is built.
                            var serverLocalGroups = getServerLocalGroups(localSecurityAuthority, serverConnection, scanUriParts[0]);
                            var serverLocalUsers = getServerLocalUsers(localSecurityAuthority, serverConnection, scanUriParts[0]);
                            // Each folder's NativeObject is an array whose first item describes
                            // the folder itself and whose remaining items are the accounts. The
                            // groups and users cases below skip that first item, and FillResource
                            // reads it. Union also drops duplicate items under ResourceData's
                            // default equality.
                            var serverResources = new[]
                            {
                                new ScanResourceData()
                                {
                                    // Children sit one level deeper and keep the parent's site.
                                    // TrimEnd keeps '/srv01/' from producing '/srv01//groups'.
                                    Depth = scanResource.Depth + 1,
                                    SiteId = scanResource.SiteId,
                                    IsFolder = true,
                                    Uri = scanResource.Uri.TrimEnd('/') + "/groups",
                                    NativeObject = new[]
                                    {
                                        new ResourceData()
                                        {
                                            Uri = scanResource.Uri.TrimEnd('/') + "/groups",
                                            ObjectType = ObjectTypes.ServerGroupFolder,
                                            Name = "groups",
                                            Description = string.Empty,
                                            TechnologyId = TechnologyIds.WindowsLocalUserManager,
                                            Properties = new PropertyData[0],
                                        },
                                    }.Union(serverLocalGroups).ToArray()
                                },
                                new ScanResourceData()
                                {
                                    Depth = scanResource.Depth + 1,
                                    SiteId = scanResource.SiteId,
                                    IsFolder = true,
                                    Uri = scanResource.Uri.TrimEnd('/') + "/users",
                                    NativeObject = new[]
                                    {
                                        new ResourceData()
                                        {
                                            Uri = scanResource.Uri.TrimEnd('/') + "/users",
                                            ObjectType = ObjectTypes.ServerGroupFolder,
                                            Name = "users",
                                            Description = string.Empty,
                                            TechnologyId = TechnologyIds.WindowsLocalUserManager,
                                            Properties = new PropertyData[0],
                                        },
                                    }.Union(serverLocalUsers).ToArray(),
                                },
                            };

                            return serverResources;
                        }
                    }
                    catch (Exception exception)
                    {
                        // The failure is stored on the server resource rather than on any child,
                        // then rethrown.
                        scanResource.NativeObject = exception;
                        throw;
                    }
                case 2:
                    switch (scanUriParts[1])
                    {
                        case "groups":
                            using (var serverConnection = localSecurityAuthority.ConnectServer(scanUriParts[0]))
                            {
                                // Skip(1) drops the folder descriptor that the server case put
                                // first in the array. When NativeObject is null, the group list is
                                // queried from the server again instead.
                                var localGroups = ((ResourceData[])scanResource.NativeObject)?.Skip(1).ToArray();
                                    localGroups = localGroups ?? getServerLocalGroups(localSecurityAuthority, serverConnection, scanUriParts[0]);

                                // Each group becomes a leaf whose NativeObject is the group's
                                // ResourceData and whose URI is the '/server/groups/name' built in
                                // getServerLocalGroups.
                                return localGroups.Select(group => new ScanResourceData()
                                {
                                    Depth = scanResource.Depth + 1,
                                    SiteId = scanResource.SiteId,
                                    IsFolder = false,
                                    NativeObject = group,
                                    Uri = group.Uri,
                                }).ToArray();
                            }
                        case "users":
                            using (var serverConnection = localSecurityAuthority.ConnectServer(scanUriParts[0]))
                            {
                                // This works the same way as for groups: the cached users follow
                                // the folder descriptor, and the users are queried again when
                                // nothing was cached.
                                var localUsers = ((ResourceData[])scanResource.NativeObject)?.Skip(1).ToArray();
                                    localUsers = localUsers ?? getServerLocalUsers(localSecurityAuthority, serverConnection, scanUriParts[0]);

                                return localUsers.Select(user => new ScanResourceData()
                                {
                                    Depth = scanResource.Depth + 1,
                                    SiteId = scanResource.SiteId,
                                    IsFolder = false,
                                    NativeObject = user,
                                    Uri = user.Uri,
                                }).ToArray();
                            }
                    }
                    // A second segment other than 'groups' or 'users' leaves the inner switch and
                    // reaches the empty result.
                    break;
            }

            return new ScanResourceData[0];
        }

        /// <summary>
        /// Fills the target ResourceData instance by the scanned resource properties.
        /// </summary>
        /// <param name="serviceManager">Service feature provider.</param>
        /// <param name="resourceConnection">Current connection object.</param>
        /// <param name="parameter">Task parameter.</param>
        /// <param name="scanResource">Scaned resource details.</param>
        /// <param name="resource">Resource to set scan results.</param>
        public void FillResource(ServiceManager serviceManager
            , IDisposable resourceConnection
            , ResourceScanTaskParameter parameter
            , ScanResourceData scanResource
            , ref ResourceData resource)
        {
            // The last URI segment becomes the name, so '/srv01/users/alice' gives 'alice'. For a
            // URI ending in a slash, such as '/srv01/', GetFileName returns an empty string and
            // the whole URI is used instead. The name is set before the stored-exception check, so
            // a failing resource still gets one.
            resource.Name = System.IO.Path.GetFileName(scanResource.Uri);
            if (string.IsNullOrEmpty(resource.Name))
                resource.Name = scanResource.Uri;

            // Rethrows a failure stored by InitializeScanResource or GetChildrenObjects, so it
            // surfaces when this resource is filled.
            if (scanResource.NativeObject is Exception exception)
                throw exception;

            // A leaf or server carries a single ResourceData, while a folder carries an array
            // whose first item describes the folder. Any other value, including null, leaves
            // nativeObject null.
            var nativeObject = scanResource.NativeObject as ResourceData
                ?? (scanResource.NativeObject as ResourceData[])?[0];

            // With no native object, Acl and Properties end up null and the type is taken from the
            // target resource itself.
            resource.Acl = nativeObject?.Acl;
            resource.ObjectType = GetObjectType(serviceManager, resourceConnection, parameter, scanResource, nativeObject ?? resource);
            resource.Properties = nativeObject?.Properties;
        }

        /// <summary>
        /// Returns a value to indicate whether the error raised during the scan is handled or not.
        /// WELVANIX will not re-throw if this function returns true.
        /// </summary>
        /// <param name="serviceManager">Service feature provider.</param>
        /// <param name="resourceConnection">Current connection object.</param>
        /// <param name="resource">Resource data.</param>
        /// <param name="exception">Caught exception.</param>
        /// <returns>True to notify that the exception is handled; false otherwise.</returns>
        public bool HandleScanError(ServiceManager serviceManager
            , IDisposable resourceConnection
            , ResourceData resource
            , Exception exception)
        {
            // Returns false for every error, so no scan exception is marked as handled.
            return false;
        }

        /// <summary>
        /// Gets the objects true type value.
        /// </summary>
        /// <param name="serviceManager">Service feature provider.</param>
        /// <param name="resourceConnection">Current connection object.</param>
        /// <param name="parameter">Task parameter.</param>
        /// <param name="scanResource">Scanned resource data.</param>
        /// <param name="resource">Current result resource instance.</param>
        /// <returns>Object type value.</returns>
        public int GetObjectType(ServiceManager serviceManager
            , IDisposable resourceConnection
            , ResourceScanTaskParameter parameter
            , ScanResourceData scanResource
            , ResourceData resource)
        {
            // A URI of the form '/name' with no further slash is reported as a server whatever the
            // resource says. Every other URI keeps the resource's own ObjectType; for example,
            // folders report ServerGroupFolder from their descriptor.
            if (isServerUri(scanResource.Uri))
                return ObjectTypes.WindowsServer;

            return resource.ObjectType;
        }

        public TechnologyConfigurationData GetTechnologyConfiguration(ServiceManager serviceManager
            , IDisposable resourceConnection
            , SystemEntryPointData parameterEntryPoint)
        {
            var technologyConfiguration = new TechnologyConfigurationData();

            // Five property definitions are returned, each with Name set to the lowercased display
            // name. Name and SchemaVersion are read-only, SchemaVersion is also hidden, and Member
            // is the only multi-valued one. The DataType numbers are passed through as given.
            technologyConfiguration.PropertyConfigurations = new[]
            {
                new PropertyConfigurationData()
                {
                    TechnologyId = TechnologyIds.WindowsLocalUserManager,
                    Name = LocalAccountPropertyNames.Name.ToLower(),
                    DisplayName = LocalAccountPropertyNames.Name,
                    DataType = 3,
                    IsHidden = false,
                    IsReadOnly = true,
                    IsSingleValue = true,
                },
                new PropertyConfigurationData()
                {
                    TechnologyId = TechnologyIds.WindowsLocalUserManager,
                    Name = LocalAccountPropertyNames.Description.ToLower(),
                    DisplayName = LocalAccountPropertyNames.Description,
                    DataType = 3,
                    IsHidden = false,
                    IsReadOnly = false,
                    IsSingleValue = true,
                },
                new PropertyConfigurationData()
                {
                    TechnologyId = TechnologyIds.WindowsLocalUserManager,
                    Name = LocalAccountPropertyNames.Member.ToLower(),
                    DisplayName = LocalAccountPropertyNames.Member,
                    DataType = 101,
                    IsHidden = false,
                    IsReadOnly = false,
                    IsSingleValue = false,
                },
                new PropertyConfigurationData()
                {
                    TechnologyId = TechnologyIds.WindowsLocalUserManager,
                    Name = LocalAccountPropertyNames.ObjectSid.ToLower(),
                    DisplayName = LocalAccountPropertyNames.ObjectSid,
                    DataType = 101,
                    IsHidden = false,
                    IsReadOnly = false,
                    IsSingleValue = true,
                },
                new PropertyConfigurationData()
                {
                    TechnologyId = TechnologyIds.WindowsLocalUserManager,
                    Name = LocalAccountPropertyNames.SchemaVersion.ToLower(),
                    DisplayName = LocalAccountPropertyNames.SchemaVersion,
                    DataType = 1,
                    IsHidden = true,
                    IsReadOnly = true,
                    IsSingleValue = true,
                },
            };

            return technologyConfiguration;
        }

        /// <summary>
        /// True only for a URI that starts with '/' and contains no other '/': '/srv01' is a
        /// server, while '/srv01/' and '/srv01/users' are not. Null yields false through the
        /// null-conditional comparison.
        /// </summary>
        private bool isServerUri(string entryUri)
        {
            return entryUri?.StartsWith("/", StringComparison.Ordinal) == true
                && entryUri.IndexOf('/', 1) < 0;
        }

        /// <summary>
        /// The factory passed to GetLocalGroups turns a group's name, description, SID and member
        /// SIDs into a ResourceData with URI '/server/groups/name' and schema version '1'. All
        /// member SIDs go into one multi-valued Member property.
        /// </summary>
        private ResourceData[] getServerLocalGroups(ILocalSecurityAuthority localSecurityAuthority, IDisposable serverConnection, string serverName)
        {
            var serverLocalGroups = localSecurityAuthority.GetLocalGroups(serverConnection, (groupName, description, sid, memberSids) => new ResourceData()
            {
                Uri = $"/{serverName}/groups/{groupName}",
                ObjectType = ObjectTypes.WindowsServerLocalGroup,
                Name = groupName,
                Description = description,
                TechnologyId = TechnologyIds.WindowsLocalUserManager,
                Properties = new PropertyData[]
                {
                    new PropertyData() { Name = LocalAccountPropertyNames.SchemaVersion, Values = new[] { "1" }, },
                    new PropertyData() { Name = LocalAccountPropertyNames.ObjectSid, Values = new[] { sid }, },
                    new PropertyData() { Name = LocalAccountPropertyNames.Name, Values = new[] { groupName }, },
                    new PropertyData() { Name = LocalAccountPropertyNames.Description, Values = new[] { description }, },
                    new PropertyData() { Name = LocalAccountPropertyNames.Member, Values = memberSids },
                },
            });

            return serverLocalGroups;
        }

        /// <summary>
        /// Users are built like groups, but under '/server/users/name', with the account comment
        /// stored as Description and no Member property.
        /// </summary>
        private ResourceData[] getServerLocalUsers(ILocalSecurityAuthority localSecurityAuthority, IDisposable serverConnection, string serverName)
        {
            var serverLocalUsers = localSecurityAuthority.GetLocalUsers(serverConnection, (userName, comment, sid) => new ResourceData()
            {
                Uri = $"/{serverName}/users/{userName}",
                ObjectType = ObjectTypes.WindowsServerLocalUser,
                Name = userName,
                Description = comment,
                TechnologyId = TechnologyIds.WindowsLocalUserManager,
                Properties = new PropertyData[]
                {
                    new PropertyData() { Name = LocalAccountPropertyNames.SchemaVersion, Values = new[] { "1", }, },
                    new PropertyData() { Name = LocalAccountPropertyNames.ObjectSid, Values = new[] { sid, }, },
                    new PropertyData() { Name = LocalAccountPropertyNames.Name, Values = new[] { userName, }, },
                    new PropertyData() { Name = LocalAccountPropertyNames.Description, Values = new[] { comment, }, },
                },
            });

            return serverLocalUsers;
        }

        #endregion
    }
}
