/*
 * Simulates an Active Directory scan target: it builds a fixed tree of domain, OU, user and group
 * objects from per-domain simulation settings, without contacting any directory. The scanner calls
 * GetChildrenObjects to expand a node and FillResource to fill one node. Both take the domain from
 * the LDAP path, look up its settings, and choose what to produce by testing the path against
 * anchored regular expressions. User, group and account properties come from a Random seeded with
 * the path's hash, so one URI yields the same generated values while String.GetHashCode stays
 * stable. Group membership comes from a per-domain depth layout that is built once, cached, and
 * shared by all groups of that domain.
 */
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;
using welvanix.core.framework.stuff;
using welvanix.technologies.core.connector;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.simulation;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.data;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace welvanix.technologies.activeDirectory.connector
{
    /// <summary>
    /// The connection-related members do no real work: OpenResourceConnection hands back an empty
    /// disposable, and the remaining interface methods return empty or default results.
    /// </summary>
    public sealed class ActiveDirectorySimulationTechnologyResourceConnector : SimulationTechnologyResourceConnector, ITechnologyResourceConnector
    {
        #region private readonly Dictionary<string, DomainSimulationConfigurationData> domainSimulationConfigurations

        /// <summary>
        /// Simulation settings keyed by domain name. A domain whose name from an LDAP path has no
        /// entry here gets no children and no properties.
        /// </summary>
        private readonly Dictionary<string, DomainSimulationConfigurationData> domainSimulationConfigurations;

        #endregion

        #region private readonly Regex domainRegex

        /// <summary>
        /// Matches only a bare domain root: one or more DC components, each made of letters, digits
        /// and hyphens, and no CN or OU in front.
        /// </summary>
        private readonly Regex domainRegex = new Regex(@"^LDAP:\/\/(DC=[a-zA-Z0-9\-]+)(,DC=[a-zA-Z0-9\-]+)*$");

        #endregion

        #region private readonly Regex builtinOuRegex

        /// <summary>
        /// Matches the Builtin OU directly under a domain root. The same DC pattern is used in
        /// every expression below.
        /// </summary>
        private readonly Regex builtinOuRegex = new Regex(@"^LDAP:\/\/OU=Builtin,(DC=[a-zA-Z0-9\-]+)(,DC=[a-zA-Z0-9\-]+)*$");

        #endregion

        #region private readonly Regex builtinRegex

        /// <summary>
        /// Matches one named object inside the Builtin OU. GetChildrenObjects treats such objects
        /// as leaves.
        /// </summary>
        private readonly Regex builtinRegex = new Regex(@"^LDAP:\/\/CN=[a-zA-Z0-9\-]+,OU=Builtin,(DC=[a-zA-Z0-9\-]+)(,DC=[a-zA-Z0-9\-]+)*$");

        #endregion

        #region private readonly Regex groupRegex

        /// <summary>
        /// Matches a single group object in the Groups OU, such as the group-{i} entries created by
        /// GetChildrenObjects.
        /// </summary>
        private readonly Regex groupRegex = new Regex(@"^LDAP:\/\/CN=[a-zA-Z0-9\-]+,OU=Groups,(DC=[a-zA-Z0-9\-]+)(,DC=[a-zA-Z0-9\-]+)*$");

        #endregion

        #region private readonly Regex groupsOuRegex

        private readonly Regex groupsOuRegex = new Regex(@"^LDAP:\/\/OU=Groups,(DC=[a-zA-Z0-9\-]+)(,DC=[a-zA-Z0-9\-]+)*$");

        #endregion

        #region private readonly Regex userRegex

        /// <summary>
        /// Matches a single user object in the Users OU, such as the user-{i} entries created by
        /// GetChildrenObjects.
        /// </summary>
        private readonly Regex userRegex = new Regex(@"^LDAP:\/\/CN=[a-zA-Z0-9\-]+,OU=Users,(DC=[a-zA-Z0-9\-]+)(,DC=[a-zA-Z0-9\-]+)*$");

        #endregion

        #region private readonly Regex groupManagedServiceAccountRegex

        /// <summary>
        /// Matches an object in the "Managed Service Accounts" OU. The OU name contains spaces,
        /// which the pattern matches literally.
        /// </summary>
        private readonly Regex groupManagedServiceAccountRegex = new Regex(@"^LDAP:\/\/CN=[a-zA-Z0-9\-]+,OU=Managed Service Accounts,(DC=[a-zA-Z0-9\-]+)(,DC=[a-zA-Z0-9\-]+)*$");

        #endregion

        #region private readonly Regex usersOuRegex

        private readonly Regex usersOuRegex = new Regex(@"^LDAP:\/\/OU=Users,(DC=[a-zA-Z0-9\-]+)(,DC=[a-zA-Z0-9\-]+)*$");

        #endregion

        #region private readonly Dictionary<string, DomainGroupCalculationData> domainGroupCalculations

        /// <summary>
        /// Cache of group depth layouts keyed by fully qualified domain name. It is filled lazily
        /// by buildGroupProperties under a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, DomainGroupCalculationData> domainGroupCalculations = new Dictionary<string, DomainGroupCalculationData>();

        #endregion

        #region public ActiveDirectorySimulationTechnologyResourceConnector(IApplicationConfiguration applicationConfiguration) 

        public ActiveDirectorySimulationTechnologyResourceConnector(IApplicationConfiguration applicationConfiguration)
        {
            // Settings are read once here, so changes to the configuration after construction do
            // not reach this instance.
            this.domainSimulationConfigurations = applicationConfiguration.GetDomainSimulationConfigurations();
        }

        #endregion

        #region public string GetNormalUri(string uri)

        /// <inheritdoc />
        public string GetNormalUri(string uri)
        {
            return uri;
        }

        #endregion

        #region public IDisposable OpenResourceConnection(ServiceManager serviceManager, ResourceConnectionScope scope, string uri, int loginCredentialId)

        /// <inheritdoc />
        public IDisposable OpenResourceConnection(ServiceManager serviceManager, ResourceConnectionScope scope, string uri, int loginCredentialId)
        {
            return new EmptyDisposable();
        }

        #endregion

        #region public void InitializeScanResource(ServiceManager serviceManager, IDisposable resourceConnection, ScanResourceData scanResource)

        /// <inheritdoc />
        public void InitializeScanResource(ServiceManager serviceManager, IDisposable resourceConnection, ScanResourceData scanResource)
        {
        }

        #endregion

        #region public LanguageStringData[] GetObjectScanWarnings(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, int scanDepth)

        /// <inheritdoc />
        public LanguageStringData[] GetObjectScanWarnings(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, int scanDepth)
        {
            return Array.Empty<LanguageStringData>();
        }

        #endregion

        #region public ScanResourceData[] GetChildrenObjects(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource)

        /// <inheritdoc />
        public ScanResourceData[] GetChildrenObjects(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource)
        {
            // The domain key comes from the path's DC components, so every node in one domain
            // finds the same settings entry.
            string domainName = scanResource.Uri.GetFullQualifiedDomainNameFromLdapPath();
            if (!this.domainSimulationConfigurations.TryGetValue(domainName, out DomainSimulationConfigurationData domainSimulationConfiguration))
            {
                return Array.Empty<ScanResourceData>();
            }

            // User, group and Builtin member objects are leaves. Their paths end in a CN, so they
            // cannot match the OU or root expressions below.
            if (builtinRegex.IsMatch(scanResource.Uri) ||
                userRegex.IsMatch(scanResource.Uri) ||
                groupRegex.IsMatch(scanResource.Uri))
            {
                return Array.Empty<ScanResourceData>();
            }

            List<ScanResourceData> children = new List<ScanResourceData>();

            // A domain root expands to exactly three OU folders. The Builtin OU matches the next
            // branch but adds nothing, and a path that matches no branch also yields an empty
            // list.
            if (domainRegex.IsMatch(scanResource.Uri))
            {
                children.AddRange(new[]
                {
                    new ScanResourceData
                    {
                        IsFolder = true,
                        Uri = scanResource.Uri.GetLdapCombinedPath("OU=Builtin")
                    },
                    new ScanResourceData
                    {
                        IsFolder = true,
                        Uri = scanResource.Uri.GetLdapCombinedPath("OU=Users")
                    },
                    new ScanResourceData
                    {
                        IsFolder = true,
                        Uri = scanResource.Uri.GetLdapCombinedPath("OU=Groups")
                    }
                });
            }
            else if (builtinOuRegex.IsMatch(scanResource.Uri))
            {
            }
            else if (usersOuRegex.IsMatch(scanResource.Uri))
            {
                // Creates UserCount leaves named user-0 to user-(UserCount-1). A count of zero or
                // less gives none. buildUserProperties later parses that number back out of the
                // CN.
                for (int i = 0; i < domainSimulationConfiguration.UserCount; i++)
                {
                    children.Add(new ScanResourceData
                    {
                        IsFolder = false,
                        Uri = scanResource.Uri.GetLdapCombinedPath(
                            $"CN=user-{i}")
                    });
                }
            }
            else if (groupsOuRegex.IsMatch(scanResource.Uri))
            {
                // Creates GroupCount leaves named group-0 to group-(GroupCount-1).
                // buildGroupProperties adds UserCount to this number to get the group's id.
                for (int i = 0; i < domainSimulationConfiguration.GroupCount; i++)
                {
                    children.Add(new ScanResourceData
                    {
                        IsFolder = false,
                        Uri = scanResource.Uri.GetLdapCombinedPath(
                            $"CN=group-{i}")
                    });
                }
            }

            // Every child inherits site and claim from the scanned node, sits one level deeper,
            // and points back to it. A root at depth 0 gives children at depth 1.
            foreach (ScanResourceData child in children)
            {
                child.SiteId = scanResource.SiteId;
                child.ClaimId = scanResource.ClaimId;
                child.Depth = scanResource.Depth + 1;
                child.ParentUri = scanResource.Uri;
            }

            return children.ToArray();
        }

        #endregion

        #region public void FillResource(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ref ResourceData resource)

        ///<inheritdoc />
        public void FillResource(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ref ResourceData resource)
        {
            // The seed comes from the URI's hash. That makes the generated names, descriptions and
            // member picks repeat for the same URI as long as the hash value does not change.
            Random random = new Random(scanResource.Uri.GetHashCode());

            resource.Uri = scanResource.Uri;
            string domainName = scanResource.Uri.GetFullQualifiedDomainNameFromLdapPath();
            // For an unknown domain only Uri is set. No ACL, properties or error are added.
            if (!this.domainSimulationConfigurations.TryGetValue(domainName, out var domainSimulationConfiguration))
            {
                return;
            }

            // Locks the shared settings object for this domain, so FillResource calls for nodes of
            // the same domain run one at a time.
            lock (domainSimulationConfiguration)
            {
                try
                {
                    // The ACL is built only when the entry point's scan configuration asks for
                    // container permissions. Otherwise Acl and AclFlags are left as they were.
                    if (parameter.EntryPoint.ScanConfiguration.ReadContainerPermissions)
                    {
                        resource.Acl = this.BuildAcl(random, domainSimulationConfiguration, domainSimulationConfiguration, scanResource.ParentResource, resource.Uri);

                        // AclFlags is 32 when no ACL was built, 16 when the ACL has a null or
                        // empty entry array, and 0 when it has at least one entry.
                        resource.AclFlags = (long)(resource.Acl == null ? 32L :
                            resource.Acl.Aces == null || resource.Acl.Aces.Length == 0 ? 16L : 0);
                    }
                }
                catch (Exception e)
                {
                    serviceManager.GetFeature<ILogger>().Error(nameof(ActiveDirectorySimulationTechnologyResourceConnector), e.ToString());
                    // Only a Win32Exception carries a native error code. Any other exception is
                    // recorded with 0.
                    int nativeCode = (e as Win32Exception)?.NativeErrorCode ?? 0;
                    resource.Errors = resource.Errors.Add(new MessageData
                    {
                        Message = 130.ToLanguageString(e.Message),
                        NativeMessage = e.Message,
                        NativeCode = nativeCode,
                        TechnologyId = resource.TechnologyId
                    });
                }

                // This is a separate try block, so a failure while building the ACL still lets the
                // properties be built, and each failure adds its own error entry.
                try
                {
                    // Properties replace any earlier array as a whole. If buildProperties throws,
                    // for example because a CN number does not parse, Properties keeps its
                    // previous value.
                    List<PropertyData> properties = this.buildProperties(random, domainName, resource, domainSimulationConfiguration);
                    resource.Properties = properties.ToArray();
                }
                catch (Exception e)
                {
                    serviceManager.GetFeature<ILogger>().Error(nameof(ActiveDirectorySimulationTechnologyResourceConnector), e.ToString());
                    int nativeCode = (e as Win32Exception)?.NativeErrorCode ?? 0;
                    resource.Errors = resource.Errors.Add(new MessageData
                    {
                        Message = 130.ToLanguageString(e.Message),
                        NativeMessage = e.Message,
                        NativeCode = nativeCode,
                        TechnologyId = resource.TechnologyId
                    });
                }
            }
        }

        #endregion

        #region public bool HandleScanError(ServiceManager serviceManager, IDisposable resourceConnection, ResourceData resource, Exception exception)

        ///<inheritdoc />
        public bool HandleScanError(ServiceManager serviceManager, IDisposable resourceConnection, ResourceData resource, Exception exception)
        {
            return false;
        }

        #endregion

        #region public int GetObjectType(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ResourceData resource)

        ///<inheritdoc />
        public int GetObjectType(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ResourceData resource)
        {
            // Reads the last value of the objectClass property, matching the name without regard
            // to case. If the property is missing, objectClass is null and the code falls through
            // to the default return value.
            string objectClass = resource.Properties
                .FirstOrDefault(p => p.Name.Equals("objectClass", StringComparison.OrdinalIgnoreCase))
                ?.Values.LastOrDefault();
            // Users, group managed service accounts and contacts all map to the directory user
            // type.
            if ("user".Equals(objectClass, StringComparison.OrdinalIgnoreCase) ||
                "msDS-GroupManagedServiceAccount".Equals(objectClass, StringComparison.OrdinalIgnoreCase) ||
                "contact".Equals(objectClass, StringComparison.OrdinalIgnoreCase) ||
                "contact".Equals(objectClass, StringComparison.OrdinalIgnoreCase))
            {
                return ObjectTypes.DirectoryUser;
            }
            else if ("group".Equals(objectClass, StringComparison.OrdinalIgnoreCase))
            {
                return ObjectTypes.DirectoryGroup;
            }
            else if ("computer".Equals(objectClass, StringComparison.OrdinalIgnoreCase))
            {
                return ObjectTypes.DirectoryComputer;
            }
            else if ("container".Equals(objectClass, StringComparison.OrdinalIgnoreCase))
            {
                return 1073745920;
            }
            else if ("organizationalUnit".Equals(objectClass, StringComparison.OrdinalIgnoreCase))
            {
                return 1073743872;
            }

            // This value is returned for any class not listed above, including "domainDNS", which
            // buildDomainProperties sets on domain roots.
            return 536871040;
        }

        #endregion

        #region public TechnologyConfigurationData GetTechnologyConfiguration(ServiceManager serviceManager, IDisposable resourceConnection, SystemEntryPointData parameterEntryPoint)

        ///<inheritdoc />
        public TechnologyConfigurationData GetTechnologyConfiguration(ServiceManager serviceManager, IDisposable resourceConnection, SystemEntryPointData parameterEntryPoint)
        {
            return new TechnologyConfigurationData();
        }

        #endregion

        #region private List<PropertyData> buildProperties(Random random, string fqdn, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration)

        private List<PropertyData> buildProperties(Random random, string fqdn, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration)
        {
            // Every node gets objectGuid and distinguishedName. Because the GUID comes from
            // Guid.NewGuid, it differs on each fill of the same URI, unlike the seeded values.
            List<PropertyData> properties = new List<PropertyData>
            {
                new PropertyData
                {
                    Name = "objectGuid",
                    Values = new[] {Guid.NewGuid().ToString()}
                },
                new PropertyData
                {
                    Name = "distinguishedName",
                    Values = new[] {resource.Uri.GetDistinguishedNameFromLdapPath()}
                }
            };

            // The branches are tested in order and at most one runs. A path that matches none
            // keeps only the two common properties and its Name is not set.
            if (domainRegex.IsMatch(resource.Uri))
            {
                this.buildDomainProperties(fqdn, resource, domainSimulationConfiguration, properties);
            }
            else if (builtinOuRegex.IsMatch(resource.Uri) ||
                     usersOuRegex.IsMatch(resource.Uri) ||
                     groupsOuRegex.IsMatch(resource.Uri))
            {
                this.buildBuiltinOuProperties(resource, properties);
            }
            else if (userRegex.IsMatch(resource.Uri))
            {
                this.buildUserProperties(random, resource, domainSimulationConfiguration, properties);
            }
            else if (groupRegex.IsMatch(resource.Uri))
            {
                this.buildGroupProperties(random, resource, domainSimulationConfiguration, properties);
            }
            else if (groupManagedServiceAccountRegex.IsMatch(resource.Uri))
            {
                this.buildGroupManagedServiceAccountProperties(random, resource, domainSimulationConfiguration, properties);
            }

            return properties;
        }

        #endregion

        #region private void buildDomainProperties(string fqdn, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration, List<PropertyData> properties)

        private void buildDomainProperties(string fqdn, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration, List<PropertyData> properties)
        {
            // The domain root is named after its fully qualified domain name, and that name is
            // also its cn.
            resource.Name = fqdn;
            properties.Add(new PropertyData
            {
                Name = "cn",
                Values = new[] {resource.Name}
            });
            // The domain's SID is taken straight from the settings. User and group SIDs below are
            // built by adding a relative suffix to it.
            properties.Add(new PropertyData
            {
                Name = "objectSid",
                Values = new[] {domainSimulationConfiguration.DomainSid}
            });
            properties.Add(new PropertyData
            {
                Name = "objectClass",
                Values = new[] {"domainDNS"}
            });
        }

        #endregion

        #region private void buildBuiltinOuProperties(ResourceData resource, List<PropertyData> properties)

        private void buildBuiltinOuProperties(ResourceData resource, List<PropertyData> properties)
        {
            int nameStart = resource.Uri.IndexOf("OU=", StringComparison.Ordinal) + "OU=".Length;
            int nameEnd = resource.Uri.IndexOf(',', nameStart);
            resource.Name = resource.Uri.Substring(nameStart, nameEnd - nameStart);

            properties.Add(new PropertyData
            {
                Name = "cn",
                Values = new[] {resource.Name}
            });
            properties.Add(new PropertyData
            {
                Name = "objectClass",
                Values = new[] {"organizationalUnit"}
            });
        }

        #endregion

        #region private void buildUserProperties(Random random, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration, List<PropertyData> properties)

        private void buildUserProperties(Random random, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration, List<PropertyData> properties)
        {
            int idStart = resource.Uri.IndexOf('-') + 1;
            int idEnd = resource.Uri.IndexOf(',', idStart);
            int id = int.Parse(resource.Uri.Substring(idStart, idEnd - idStart));
            // Name, description and the extra cn text are drawn from the seeded Random in a fixed
            // order. Changing the order of these calls changes every generated value.
            resource.Name = this.valueSimulator.GenerateText(random);
            resource.Description = this.valueSimulator.GenerateText(random);
            properties.Add(new PropertyData
            {
                Name = "cn",
                Values = new[] {resource.Name + ", " + this.valueSimulator.GenerateText(random)}
            });
            properties.Add(new PropertyData
            {
                Name = "samAccountName",
                Values = new[] {resource.Name}
            });
            // User SIDs end in 2000 plus the user number, so user-7 gets suffix 2007. Users fill
            // 2000 to 2000+UserCount-1.
            properties.Add(new PropertyData
            {
                Name = "objectSid",
                Values = new[] {$"{domainSimulationConfiguration.DomainSid}-{2000 + id}"}
            });
            properties.Add(new PropertyData
            {
                Name = "description",
                Values = new[] {resource.Description}
            });
            properties.Add(new PropertyData
            {
                Name = "objectClass",
                Values = new[] {"user"}
            });
            // The mail address joins the generated name with the domain's fully qualified name
            // from the settings.
            properties.Add(new PropertyData
            {
                Name = "mail",
                Values = new[] {resource.Name + "@" + domainSimulationConfiguration.FullQualifiedDomainName}
            });
            properties.Add(new PropertyData
            {
                Name = "userAccountControl",
                Values = new[] {512.ToString()}
            });
        }

        #endregion

        #region private void buildGroupManagedServiceAccountProperties(Random random, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration, List<PropertyData> properties)

        private void buildGroupManagedServiceAccountProperties(Random random, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration, List<PropertyData> properties)
        {
            // The number is parsed the same way as for users. The result is used only for the SID
            // suffix, so these accounts can share SIDs with users that have the same number.
            int idStart = resource.Uri.IndexOf('-') + 1;
            int idEnd = resource.Uri.IndexOf(',', idStart);
            int id = int.Parse(resource.Uri.Substring(idStart, idEnd - idStart));
            resource.Name = this.valueSimulator.GenerateText(random);
            resource.Description = this.valueSimulator.GenerateText(random);
            properties.Add(new PropertyData
            {
                Name = "cn",
                Values = new[] {resource.Name + ", " + this.valueSimulator.GenerateText(random)}
            });
            properties.Add(new PropertyData
            {
                Name = "samAccountName",
                Values = new[] {resource.Name}
            });
            properties.Add(new PropertyData
            {
                Name = "objectSid",
                Values = new[] {$"{domainSimulationConfiguration.DomainSid}-{2000 + id}"}
            });
            properties.Add(new PropertyData
            {
                Name = "description",
                Values = new[] {resource.Description}
            });
            properties.Add(new PropertyData
            {
                Name = "objectClass",
                Values = new[] {"msDS-GroupManagedServiceAccount"}
            });
            properties.Add(new PropertyData
            {
                Name = "userAccountControl",
                Values = new[] {4096.ToString()}
            });
        }

        #endregion

        #region private void buildGroupProperties(Random random, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration, List<PropertyData> properties)

        private void buildGroupProperties(Random random, ResourceData resource, DomainSimulationConfigurationData domainSimulationConfiguration, List<PropertyData> properties)
        {
            int idStart = resource.Uri.IndexOf('-') + 1;
            int idEnd = resource.Uri.IndexOf(',', idStart);
            // Group ids continue after the user ids. For example, with UserCount 10, group-3 gets
            // id 13 and SID suffix 2013. The same id is the key for the depth lookup below.
            int id = int.Parse(resource.Uri.Substring(idStart, idEnd - idStart)) + domainSimulationConfiguration.UserCount;
            resource.Name = this.valueSimulator.GenerateText(random);
            resource.Description = this.valueSimulator.GenerateText(random);
            properties.Add(new PropertyData
            {
                Name = "samAccountName",
                Values = new[] {resource.Name}
            });
            properties.Add(new PropertyData
            {
                Name = "cn",
                Values = new[] {resource.Name}
            });
            properties.Add(new PropertyData
            {
                Name = "objectSid",
                Values = new[] {$"{domainSimulationConfiguration.DomainSid}-{2000 + id}"}
            });
            properties.Add(new PropertyData
            {
                Name = "description",
                Values = new[] {resource.Description}
            });
            properties.Add(new PropertyData
            {
                Name = "objectClass",
                Values = new[] {"group"}
            });
            // The value is written as the signed decimal of int.MinValue + 4, which is
            // "-2147483644".
            properties.Add(new PropertyData
            {
                Name = "groupType",
                Values = new[] {(int.MinValue + 4).ToString()}
            });
            DomainGroupCalculationData domainGroupCalculation;
            // Only the creation and caching are locked. Once built, a layout is only read, so the
            // lookups below run outside the lock.
            lock (this.domainGroupCalculations)
            {
                if (!this.domainGroupCalculations.TryGetValue(domainSimulationConfiguration.FullQualifiedDomainName, out domainGroupCalculation))
                {
                    domainGroupCalculation = new DomainGroupCalculationData(domainSimulationConfiguration);
                    this.domainGroupCalculations.Add(domainSimulationConfiguration.FullQualifiedDomainName, domainGroupCalculation);
                }
            }

            // A group at depth d may contain users and groups from depths 0 to d-1. Members are
            // always at a lower depth, so membership never forms a cycle, and depth-0 groups
            // contain only users. Each lower depth always has an entry, because a depth only gets
            // groups when every depth before it also got some.
            int thisGroupDepth = domainGroupCalculation.GroupIdDepth[id];
            // This is a fresh copy, so removing picked ids does not change the cached layout.
            var availableIds = new List<int>(domainGroupCalculation.AvailableUserIds);
            for (int depth = 0; depth < thisGroupDepth; ++depth)
            {
                availableIds.AddRange(domainGroupCalculation.DepthGroupIds[depth]);
            }

            // The member count falls between GroupMinMemberCount and GroupMaxMemberCount, both
            // inclusive. It must not exceed the number of candidates. Otherwise the picks run out,
            // indexing the empty list throws, and FillResource records the error.
            int memberCount = random.Next(domainSimulationConfiguration.GroupMinMemberCount, domainSimulationConfiguration.GroupMaxMemberCount + 1);
            var memberDistinguishedNames = new List<string>(memberCount);
            for (int i = 0; i < memberCount; ++i)
            {
                // Picks without replacement, so no member appears twice in one group.
                int nextIndex = random.Next(0, availableIds.Count);
                int nextId = availableIds[nextIndex];
                availableIds.RemoveAt(nextIndex);
                // Ids below UserCount are users. Higher ids are groups, and subtracting UserCount
                // turns the id back into the group-N number used in the CN.
                if (nextId < domainSimulationConfiguration.UserCount)
                {
                    memberDistinguishedNames.Add(domainSimulationConfiguration.FullQualifiedDomainName.GetLdapPathFromFullQualifiedDomainName()
                        .GetLdapCombinedPath($"CN=user-{nextId}", "OU=Users")
                        .GetDistinguishedNameFromLdapPath());
                }
                else
                {
                    memberDistinguishedNames.Add(domainSimulationConfiguration.FullQualifiedDomainName.GetLdapPathFromFullQualifiedDomainName()
                        .GetLdapCombinedPath($"CN=group-{nextId - domainSimulationConfiguration.UserCount}", "OU=Groups")
                        .GetDistinguishedNameFromLdapPath());
                }
            }

            properties.Add(new PropertyData
            {
                Name = "member",
                Values = memberDistinguishedNames.ToArray()
            });
        }

        #endregion

        #region private sealed class DomainGroupCalculationData

        /// <summary>
        /// A per-domain layout that assigns each group id a nesting depth. It also holds the
        /// candidate member ids that buildGroupProperties draws from.
        /// </summary>
        private sealed class DomainGroupCalculationData
        {
            #region public Dictionary<int, int> GroupIdDepth

            /// <summary>
            /// Maps every group id (UserCount to UserCount+GroupCount-1) to its depth. Each group
            /// id is added exactly once, either in the depth loop or to depth 0.
            /// </summary>
            public Dictionary<int, int> GroupIdDepth { get; } = new Dictionary<int, int>();

            #endregion

            #region public DomainGroupCalculationData(DomainSimulationConfigurationData domainSimulationConfiguration)

            public DomainGroupCalculationData(DomainSimulationConfigurationData domainSimulationConfiguration)
            {
                // The seed is the domain name's hash, so all groups in one domain agree on the
                // same layout.
                Random random = new Random(domainSimulationConfiguration.FullQualifiedDomainName.GetHashCode());
                List<int> availableUserIds = new List<int>(domainSimulationConfiguration.UserCount);
                for (int i = 0; i < domainSimulationConfiguration.UserCount; ++i)
                {
                    availableUserIds.Add(i);
                }

                this.AvailableUserIds = availableUserIds.ToArray();
                List<int> groupIds = new List<int>(domainSimulationConfiguration.GroupCount);
                for (int i = domainSimulationConfiguration.UserCount; i < domainSimulationConfiguration.UserCount + domainSimulationConfiguration.GroupCount; ++i)
                {
                    groupIds.Add(i);
                }

                this.DepthGroupIds = new Dictionary<int, int[]>();
                // Depth 1 takes up to a third of the groups, and each further depth takes half as
                // many as the one before. For example, with GroupCount 12 and GroupMaxDepth 3:
                // depth 1 gets 4, depth 2 gets 2, depth 3 gets 1, and the remaining 5 go to depth
                // 0.
                int depthMultiplier = domainSimulationConfiguration.GroupCount / 3;
                // The loop stops at GroupMaxDepth or when no groups are left. Once the quota has
                // halved to 0, later depths take nothing.
                for (int i = 1; i <= domainSimulationConfiguration.GroupMaxDepth && groupIds.Count > 0; ++i)
                {
                    var ids = new List<int>(depthMultiplier);
                    for (int j = 0; j < depthMultiplier && groupIds.Count > 0; ++j)
                    {
                        int nextId = random.Next(0, groupIds.Count);
                        ids.Add(groupIds[nextId]);
                        this.GroupIdDepth.Add(groupIds[nextId], i);
                        groupIds.RemoveAt(nextId);
                    }

                    // A depth that got no groups gets no entry. This keeps the keys in
                    // DepthGroupIds contiguous from 1 up to the deepest used depth.
                    if (ids.Count > 0)
                    {
                        this.DepthGroupIds.Add(i, ids.ToArray());
                    }

                    depthMultiplier /= 2;
                }

                // Groups not placed at any depth become depth 0. Depth 0 is always added, even
                // when it is empty, so the lookup for depth 0 in buildGroupProperties always
                // succeeds.
                this.DepthGroupIds.Add(0, groupIds.ToArray());
                foreach (int id in groupIds)
                {
                    this.GroupIdDepth.Add(id, 0);
                }
            }

            #endregion

            #region public int[] AvailableUserIds

            /// <summary>
            /// All user ids, 0 to UserCount-1. Every group may draw members from these, whatever
            /// its depth.
            /// </summary>
            public int[] AvailableUserIds { get; }

            #endregion

            #region public Dictionary<int, int[]> DepthGroupIds

            /// <summary>
            /// Group ids at each depth, keyed by depth. buildGroupProperties adds the lists for
            /// depths below a group's own depth to that group's candidate members.
            /// </summary>
            public Dictionary<int, int[]> DepthGroupIds { get; }

            #endregion
        }

        #endregion
    }
}
