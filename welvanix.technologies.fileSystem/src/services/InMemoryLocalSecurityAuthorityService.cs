/*
 * Keeps lists of local groups and users per server in memory, filled by LoadContent from resource
 * records and served back through the local security authority calls. Callers first open a
 * connection with ConnectServer, which holds only the server name. They pass it to GetLocalGroups
 * or GetLocalUsers, which look that name up in the two dictionaries. Until LoadContent has run,
 * and for servers it never saw, lookups return empty arrays. Privilege queries and domain
 * controller checks return fixed empty or false results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.delegates;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.scan;

namespace welvanix.technologies.fileSystem.services
{
    /// <summary>
    /// In memory local security authority service for testing and mock purposes.
    /// Stores local users and groups in memory for simulation of SAM (Security Account Manager).
    /// </summary>
    public sealed class InMemoryLocalSecurityAuthorityService : Service, ILocalSecurityAuthority
    {
        /// <summary>
        /// Keys compare case-insensitively, so "SRV1" and "srv1" share one list.
        /// </summary>
        private readonly Dictionary<string, List<ResourceData>> serverLocalGroups = new Dictionary<string, List<ResourceData>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<ResourceData>> serverLocalUsers = new Dictionary<string, List<ResourceData>>(StringComparer.OrdinalIgnoreCase);

        public void LoadContent(ResourceData[] resources, Action<int, int> showProgress = null)
        {
            // The length counts every input entry, including nulls and records of other
            // technologies, so with 5 entries of which 2 are skipped the last progress call is (3,
            // 5).
            int counter = 0, length = resources?.Length ?? 0;
            foreach (var sr in resources?.Where(sr => sr != null && sr.TechnologyId == 3) ?? new ResourceData[0])
            {
                // The server name is the second '/'-separated segment, so "a/srv1/b" gives "srv1";
                // a Uri without '/' throws and ends the load.
                var serverName = sr.Uri.Split('/')[1];
                List<ResourceData> resourceList = null;
                // The group mask is tested first, so a type matching both masks is stored only as
                // a group.
                if (ObjectTypes.IsTypeOf(sr.ObjectType, 0x20000200))
                {
                    if (!serverLocalGroups.TryGetValue(serverName, out resourceList))
                    {
                        resourceList = new List<ResourceData>();
                        serverLocalGroups.Add(serverName, resourceList);
                    }
                }
                else if (ObjectTypes.IsTypeOf(sr.ObjectType, 0x20000100))
                {
                    if (!serverLocalUsers.TryGetValue(serverName, out resourceList))
                    {
                        resourceList = new List<ResourceData>();
                        serverLocalUsers.Add(serverName, resourceList);
                    }
                }
                // Records matching neither mask leave resourceList null and are not stored, but
                // they are still counted for progress.
                resourceList?.Add(sr);
                counter++;
                showProgress?.Invoke(counter, length);
            }
        }

        public bool IsDomainController(string serverName)
        {
            return false;
        }

        public IDisposable ConnectServer(string serverName)
        {
            return new InMemoryServerConnection(serverName);
        }

        public T[] GetLocalGroups<T>(IDisposable serverConnection, LocalGroupConverter<T> resultConverter)
        {
            var result = new List<T>();
            // A connection not created by ConnectServer fails this cast with InvalidCastException.
            if (serverLocalGroups.TryGetValue(((InMemoryServerConnection)serverConnection).ServerName, out var resources))
                foreach (var resource in resources)
                {
                    // Each group is built from its "cn", "description" and "objectSID" values plus
                    // all of its "member" values.
                    result.Add(resultConverter.Invoke(resource.Properties.GetValue("cn"), resource.Properties.GetValue("description"),
                        resource.Properties.GetValue("objectSID"), resource.Properties.GetValues("member")));
                }
            return result.ToArray();
        }

        public T[] GetLocalUsers<T>(IDisposable serverConnection, LocalUserConverter<T> resultConverter)
        {
            var result = new List<T>();
            // Users go through the same lookup as groups but pass no member list.
            if (serverLocalUsers.TryGetValue(((InMemoryServerConnection)serverConnection).ServerName, out var resources))
                foreach (var resource in resources)
                    result.Add(resultConverter.Invoke(resource.Properties.GetValue("cn"), resource.Properties.GetValue("description"),
                        resource.Properties.GetValue("objectSID")));
            return result.ToArray();
        }

        public Dictionary<string, AccountReferenceData[]> GetLocalSecurityPrivileges(IDisposable serverConnection, AccountReferenceData[] systemAccountReferences)
        {
            return new Dictionary<string, AccountReferenceData[]>();
        }

        #region Nested type: InMemoryServerConnection

        private sealed class InMemoryServerConnection : IDisposable
        {
            public InMemoryServerConnection(string serverName)
            {
                ServerName = serverName;
            }

            /// <summary>
            /// This name is the only key used to find the server's groups and users.
            /// </summary>
            public string ServerName { get; }

            #region IDisposable Members

            /// <summary>
            /// Releases the in-memory connection.
            /// </summary>
            public void Dispose()
            {
                // no cleanup needed
            }
            #endregion
        }

        #endregion
    }
}
