/*
 * Handles file-system URIs and scan configuration for the file-system technology. Drive paths like
 * "C:\data" and UNC paths like "\\srv\share" are validated, compared, joined and split using
 * case-insensitive matching with backslash as the separator. Trailing separators and forward
 * slashes are tolerated in places. Before a non-analysis scan that isn't based on an earlier one,
 * it adds a local-account entry point for each system whose file-system entry points read accounts
 * but which has no local-account entry point in the scan, creating one through storage where the
 * system has none at all.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.services;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.fileSystem.connector
{
    public class FileSystemTechnologyConfigurationConnector : ITechnologyConfigurationConnector
    {
        private const int AnalysisScanMode = 4;

        /// <summary>
        /// A drive path needs a letter, ':' and '\' with no later ':', so "C:\data" passes but
        /// "C:", "C:/data" and "C:\a:b" don't. The UNC branch checks nothing beyond the leading
        /// backslashes and length. A null uri throws NullReferenceException.
        /// </summary>
        public bool ValidateUri(string uri)
        {
            if(uri.Length > 2 && uri[1] == ':' && char.IsLetter(uri[0]) && uri[2] == '\\' && // "[C]:\"
                uri.IndexOf(':', 3) < 0) // "X:\XX:XX"
            {
                return true;
            }

            if (uri.Length > 4 && uri[0] == '\\' && uri[1] == '\\') // "\\\\X" UNC path is at least 5 chars
            {
                return true;
            }

            return false;
        }

        public bool AreUrisEqual(string uri1, string uri2)
        {
            if(uri1 == null && uri2 == null)
            {
                return true;
            }
            else if(uri1 == null || uri2 == null)
            {
                return false;
            }

            // Trailing '\' and '/' are trimmed from both sides before a case-insensitive ordinal
            // compare, so "C:\Data\" equals "c:\data" but "C:\Data" and "C:/Data" still differ.
            return uri1.TrimEnd(new char[] { '\\', '/' }).Equals(uri2.TrimEnd(new char[] { '\\', '/' }), StringComparison.OrdinalIgnoreCase);
        }

        public bool IsChildUri(string parentUri, string childUri)
        {
            // A child must continue the parent after a separator: parent "\\srv\share" covers
            // "\\srv\share\a" and, after '/' becomes '\', "\\srv/share/a", but not "\\srv\shares".
            // A string equal to the parent also counts.
            return parentUri.Equals(childUri, StringComparison.OrdinalIgnoreCase) ||
                childUri.Replace('/','\\').StartsWith(parentUri.Replace('/', '\\').TrimEnd('\\') + "\\", StringComparison.InvariantCultureIgnoreCase);
        }

        public string GetRelativeUri(string uri, string rootUri)
        {
            if(string.IsNullOrEmpty(rootUri))
            {
                return string.Empty;
            }

            // The root, trimmed of trailing separators, must be followed by '\' in uri; root
            // "\\srv\share\" and uri "\\srv\share\a\b\" give "a\b". A uri equal to the root, or
            // outside it, yields an empty string.
            if (uri.StartsWith(rootUri.TrimEnd('/', '\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return uri.Substring(rootUri.TrimEnd('/', '\\').Length + 1).TrimEnd('/', '\\');

            return string.Empty;
        }

        public string CombineUri(string rootUri, string relativeUri)
        {
            // The string "rootUri" is passed as the exception message.
            if (ValidateUri(rootUri) == false) throw new ArgumentException(nameof(rootUri));

            if (string.IsNullOrEmpty(relativeUri))
            {
                // A bare drive root keeps its backslash because "C:" would fail ValidateUri; other
                // roots lose trailing backslashes, so "\\srv\share\" becomes "\\srv\share".
                if (rootUri.Length == 3 && rootUri.EndsWith(":\\"))
                {
                    return rootUri;
                }
                else
                {
                    return rootUri.TrimEnd('\\');
                }
            }
            else
            {
                // Path.Combine joins with "/" under Mono; the URI stays a path with backslashes.
                return System.IO.Path.Combine(rootUri, relativeUri).Replace('/', '\\').TrimEnd('\\');
            }
        }

        public bool IsReadOnlyUri(string uri, AccessControlListData acl)
        {
            // True only for exactly two non-empty backslash-separated segments, no ':' and an
            // unprotected ACL: "\\srv\share" qualifies, while "\\srv\share\a" and "C:\a" don't.
            return uri.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length == 2 && !uri.Contains(":") && acl.IsProtected == false;
        }

        public bool AllowMultipleEntryPoints()
        {
            return true;
        }

        public int[] GetAccountObjectTypes()
        {
            return Array.Empty<int>();
        }

        public AccountReferenceData[] GetClaimAccountReferences(ServiceManager serviceManager, SystemEntryPointData systemEntryPoint, ScanResourceData scanResource)
        {
            // The first non-empty segment is taken, such as "srv.corp" from "\\srv.corp\share";
            // for a drive path it is "C:".
            string domainName = scanResource.Uri.Split(new char[] { '\\', }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

            if (!string.IsNullOrEmpty(domainName))
            {
                List<AccountReferenceData> claimAccountReferences = new List<AccountReferenceData>()
                {
                    new AccountReferenceData()
                    {
                        Id = domainName,
                        Type = 0
                    }
                };

                // A dotted name adds a second reference holding the part before the first dot, so
                // "srv.corp" yields "srv.corp" and "srv".
                if(domainName.Contains('.'))
                {
                    domainName = domainName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

                    if (!string.IsNullOrEmpty(domainName))
                    {
                        claimAccountReferences.Add(new AccountReferenceData()
                        {
                            Id = domainName,
                            Type = 0
                        });
                    }
                }

                return claimAccountReferences.ToArray();
            }

            return Array.Empty<AccountReferenceData>();
        }

        public virtual SystemScanTaskParameter ConfigureSystemScanParameter(ServiceManager serviceManager, SystemScanTaskParameter parameter)
        {
            // Runs only when ScanMode lacks the AnalysisScanMode bit and OriginalScanId is below
            // 1. ScanMode 3 with OriginalScanId 0 proceeds, while ScanMode 5 (5 & 4 = 4) or any
            // OriginalScanId of 1 or more returns the parameter unchanged.
            if ((parameter.ScanMode & AnalysisScanMode) == 0 && parameter.OriginalScanId < 1)
            {
                var systemStorage = serviceManager.GetFeature<ISystemStorage>();

                //CALCULATE THE MISSING LOCAL ACCOUNT ENTRY POINTS FROM THE UPCOMING FILE SYSTEM SCANS

                var activeSystemEntryPoints = systemStorage.GetSystemEntryPoints(parameter.RelativeSystemEntryPoints.Select(rsep => rsep.SystemEntryPointId).Distinct().ToArray());

                // Only file-system entry points that read accounts are considered, since those are
                // the ones needing a local-account counterpart.
                var fileSystemEntryPoints = activeSystemEntryPoints.Where(ep => ep.TechnologyId == TechnologyIds.FileSystem && ep.ScanConfiguration.ReadAccounts).ToArray();

                var localAccountEntryPoints = activeSystemEntryPoints.Where(ep => ep.TechnologyId == TechnologyIds.WindowsLocalUserManager).ToArray();

                var fileSystemSystemIds = fileSystemEntryPoints.Select(ep => ep.SystemId).Distinct().ToArray();

                var localAccountSystemIds = localAccountEntryPoints.Select(ep => ep.SystemId).Distinct().ToArray();

                List<int> systemIdsWithFileSystemButWithoutLocalAccounts = new List<int>();

                foreach (var fileSystemSystemId in fileSystemSystemIds)
                {
                    // Only local-account entry points listed in this parameter count. A system
                    // whose local-account entry point exists in storage but isn't part of this
                    // scan is still collected, and that entry point is reused below.
                    if (!localAccountSystemIds.Contains(fileSystemSystemId))
                    {
                        systemIdsWithFileSystemButWithoutLocalAccounts.Add(fileSystemSystemId);
                    }
                }

                if (systemIdsWithFileSystemButWithoutLocalAccounts.Count == 0)
                {
                    //EVERY SYSTEM WITH A FILE SYSTEM SCAN HAS A LOCAL ACCOUNT ENTRY POINT, SO NO NEED TO COMPLEMENT THE PARAMETER
                    return parameter; 
                }

                var relativeSystemEntryPoints = new List<RelativeSystemEntryPointData>(parameter.RelativeSystemEntryPoints);

                foreach (var missingSystemId in systemIdsWithFileSystemButWithoutLocalAccounts)
                {
                    // An existing local-account entry point of the system is reused before a new one
                    // is created.
                    var localAccountEntryPoint = systemStorage.GetSystemSystemEntryPoints(missingSystemId).FirstOrDefault(ep => ep.TechnologyId == TechnologyIds.WindowsLocalUserManager);

                    if(localAccountEntryPoint == null)
                    {
                        // Takes credentials and site from the file-system entry point so the new
                        // local-account scan runs under the same settings.
                        var fileSystemEntryPoint = fileSystemEntryPoints.First(ep => ep.SystemId == missingSystemId);

                        var system = systemStorage.GetSystemById(missingSystemId);

                        // The entry point is added through systemStorage, and the returned object
                        // supplies the Id. Its Uri is the system's Uri prefixed with "/".
                        localAccountEntryPoint = systemStorage.AddSystemEntryPoint(new SystemEntryPointData()
                        {
                            SystemId = missingSystemId,
                            TechnologyId = TechnologyIds.WindowsLocalUserManager,
                            ScanConfiguration = new ScanConfigurationData()
                            {
                                MaxFullStoringDepth = int.MaxValue,
                                SkipUriRegexPattern = string.Empty,
                                ReadDocumentPermissions = true
                            },
                            CredentialId = fileSystemEntryPoint.CredentialId,
                            SiteId = fileSystemEntryPoint.SiteId,
                            Uri = "/" + system.Uri
                        });
                    }

                    // Each added entry point is scanned from its own root, given by the empty
                    // RelativeUri.
                    relativeSystemEntryPoints.Add(new RelativeSystemEntryPointData()
                    {
                        SystemEntryPointId = localAccountEntryPoint.Id,
                        RelativeUri = string.Empty
                    });
                }

                // The extended list replaces the array on the passed object itself, so the
                // caller's parameter changes as well as being returned.
                parameter.RelativeSystemEntryPoints = relativeSystemEntryPoints.ToArray();
            }
            return parameter;
        }

        public ResourceScanTaskParameter ConfigureResourceScanParameter(ServiceManager serviceManager, ResourceScanTaskParameter parameter)
        {
            return parameter;
        }

        public string GetRootUri(string fullQualifiedDomainName)
        {
            // For example, "host" gives "\\host"; ValidateUri accepts the result only when the
            // name has at least three characters.
            return @"\\" + fullQualifiedDomainName;
        }

        public string GetSystemName(ServiceManager serviceManager, string uri)
        {
            uri = uri.ToNormalPath();

            //IF A UNC PATH WAS PASSED, RETURN THE SERVER NAME
            if(uri.Contains(':') == false) 
            {
                return uri.GetUncPathServerName();
            }

            //for local storages or when passed uri only declares the drive letter, use hostname
            return serviceManager.GetFeature<IEnvironment>().HostName;
        }
    }
}
