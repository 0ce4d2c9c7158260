/*
 * Keeps an Active Directory snapshot in memory and serves the IActiveDirectory operations against
 * it instead of a live directory. Every entry is held twice: in a flat, case-insensitive index
 * keyed by LDAP path, and in a tree of InMemoryEntry nodes keyed by RDN parts, read from the
 * outermost domain component inward. Both structures refer to the same ActiveDirectoryEntryData
 * instance, so a property or ACL edit made through either one is seen by the other. A second index
 * maps domain names to domain root entries for the domain lookups. Create, delete, move and
 * membership changes must update both structures to keep them in step, and missing objects are
 * reported as DirectoryServicesCOMException objects with a set HRESULT.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.constants.io;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;
using welvanix.core.framework.services.io;
using welvanix.technologies.activeDirectory.data;
using welvanix.technologies.activeDirectory.data.scanner;
using welvanix.technologies.activeDirectory.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

namespace welvanix.technologies.activeDirectory.services
{
    /// <summary>
    /// Works only on the data given to the constructor. When the ActiveDirectoryEntryData overload
    /// is used, those objects are stored by reference, so later edits also show up in the caller's
    /// objects.
    /// </summary>
    public sealed class InMemoryActiveDirectoryService : Service, IActiveDirectory
    {
        /// <summary>
        /// Set in Load; until then it is null, and the log helpers write only to the console.
        /// </summary>
        ILogger logger;
        
        /// <summary>
        /// Treated as optional: when it is null, ACLs are handed out and copied by reference
        /// instead of as clones (see GetAcl and CreateObject).
        /// </summary>
        [InjectedService(RunLevel.Load)]
        readonly IClone clone;

        /// <summary>
        /// Treated as optional: when it is null, EnhancePropertyNameToLoadRegex adds no configured
        /// property names.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        readonly IApplicationConfiguration applicationConfiguration;

        /// <summary>
        /// Decides ACE equality in ChangeSecurity, both when finding an entry to remove and when
        /// skipping an entry to add that is already present.
        /// </summary>
        readonly AccessControlListEntryEqualityComparer aceComparer = new AccessControlListEntryEqualityComparer();
        /// <summary>
        /// Flat index of all entries by full LDAP path, ignoring case; it must be kept in step with
        /// the rootEntry tree, and DeleteObject and CreateObject throw when a path is found in one
        /// structure but not the other.
        /// </summary>
        readonly ConcurrentDictionary<string, ActiveDirectoryEntryData> activeDirectoryNodes = new ConcurrentDictionary<string, ActiveDirectoryEntryData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Last objectClass values that GetChildren reports as documents; a child of any other
        /// class is reported as a folder.
        /// </summary>
        readonly string[] documentClassNames = new[] { "user", "group", "computer", "contact" };

        /// <summary>
        /// Maps domain keys to domain root entries: the constructor adds the dc property value, the
        /// dotted name built from an all-DC path and, for two-label domains, the leftmost label
        /// alone.
        /// </summary>
        readonly ConcurrentDictionary<string, ActiveDirectoryEntryData> domainNodes = new ConcurrentDictionary<string, ActiveDirectoryEntryData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Root of the RDN tree; it carries no EntryData, and its children are keyed by the
        /// outermost DC part of each path.
        /// </summary>
        readonly InMemoryEntry rootEntry = new InMemoryEntry();

        /// <summary>
        /// Builds the flat index, the domain index and the tree in one pass over the entries.
        /// </summary>
        public InMemoryActiveDirectoryService(ActiveDirectoryEntryData[] activeDirectoryEntries, Action<int, int> showProgress = null)
        {
            int progressCount = 0;
            int progressMax = activeDirectoryEntries.Length;

            // Sorts the caller's array in place, shortest path first, so parents come before their
            // descendants; when two entries land on the same key, the later, longer path
            // overwrites the earlier one.
            Array.Sort(activeDirectoryEntries, (a1, a2) => a1.LdapPath.Length.CompareTo(a2.LdapPath.Length));

            foreach (ActiveDirectoryEntryData entry in activeDirectoryEntries.Where(e => e != null))
            {
                // Duplicate paths, compared case-insensitively, replace the earlier entry.
                activeDirectoryNodes[entry.LdapPath] = entry;

                // The property name is matched case-sensitively here, and only the first value of
                // dc becomes a key.
                if (entry.Properties.FirstOrDefault(p => p.Name == "dc") != null)
                {
                    domainNodes[entry.Properties.First(p => p.Name == "dc").Values[0]] = entry;
                }

                string[] relativePathParts = entry.LdapPath.Split('/').Last().Replace("\\,","\\2C").Split(',').Reverse().ToArray();

                // A path made only of DC parts is taken as a domain root.
                if (relativePathParts.All(name => name.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)))
                {
                    // Registers the dotted name: DC=Domain, DC=Test is reversed back and stripped
                    // to Test.Domain. Only the upper-case prefix DC= is removed.
                    domainNodes[String.Join(".", relativePathParts.Reverse().Select(name=>name.Replace("DC=",String.Empty)))] = entry;
                    // For a two-label domain, the leftmost label alone (Test in the example) is
                    // also added as a key.
                    if (relativePathParts.Length == 2)
                    {
                        domainNodes[relativePathParts[1].Replace("DC=",String.Empty)] = entry;
                    }
                }

                // Walks down from the root and creates nodes without EntryData for path parts not
                // seen yet; such a node gets its data only when its own entry is processed.
                InMemoryEntry parentEntry = rootEntry;
                foreach (string relativePath in relativePathParts)
                {
                    if (!parentEntry.ChildEntries.TryGetValue(relativePath, out InMemoryEntry childEntry))
                    {
                        childEntry = new InMemoryEntry();
                        parentEntry.ChildEntries[relativePath] = childEntry;
                    }
                    parentEntry = childEntry;
                }
                // The tree node and the flat index now refer to the same entry object.
                parentEntry.EntryData = entry;

                // progressCount counts only non-null entries, while progressMax is the full array
                // length including nulls.
                progressCount++;
                if (showProgress != null)
                {
                    showProgress(progressCount, progressMax);
                }
            }
        }

        /// <summary>
        /// Maps each non-null ResourceData to a new entry, with its Uri as the LDAP path; Acl and
        /// Properties are passed on as references, not copied.
        /// </summary>
        public InMemoryActiveDirectoryService(ResourceData[] activeDirectoryEntries, Action<int, int> showProgress = null)
            : this(activeDirectoryEntries.Where(e => e != null).Select(entry => new ActiveDirectoryEntryData()
            {
                LdapPath = entry.Uri,
                Acl = entry.Acl,
                Properties = entry.Properties
            }).ToArray(), showProgress)
        {
        }
        
        /// <summary>
        /// Reads the flat index, so the count follows creates, deletes and moves.
        /// </summary>
        public int ActiveDirectoryNodesCount => activeDirectoryNodes.Count;

        /// <summary>
        /// Builds an anchored alternation of property names from three sources: the given pattern
        /// (or a built-in default pattern when it is null), a fixed default list, and the
        /// configuration value technologies.activeDirectory.propertiesToLoad. A leading ^ and a
        /// trailing $ are stripped from each alternative, the names are merged without duplicates,
        /// and each name is anchored again. Example: ^mail$|foo contributes mail and foo, merged
        /// with the defaults so that mail appears once. The unanchored names come back in
        /// propertiesToLoad.
        /// </summary>
        public string EnhancePropertyNameToLoadRegex(string propertiesToLoadRegex, out string[] propertiesToLoad)
        {
            propertiesToLoadRegex = propertiesToLoadRegex ?? "^dc$|^cn$|^sn$|extensionAttribute2|extensionAttribute6|givenName|displayName|description|distinguishedName|groupType|mail|memberOf|member|sAMAccountName|objectClass|objectSid|objectGUID|primaryGroupID|userAccountControl|pwdLastSet|lastLogonTimestamp|accountExpires|Interactive|streetAddress|telephoneNumber|postalCode|physicalDeliveryOfficeName|employeeNumber|employeeId";
            // Fallback-Propertiesliste
            var defaultProps = new[]
            {
                "dc", "cn", "sn", "extensionAttribute2", "extensionAttribute6", "givenName", "displayName",
                "description", "distinguishedName", "groupType", "mail", "memberOf", "member",
                "sAMAccountName", "objectClass", "objectSid", "objectGUID", "primaryGroupID",
                "userAccountControl", "pwdLastSet", "lastLogonTimestamp", "accountExpires", "Interactive",
                "streetAddress", "telephoneNumber", "postalCode", "physicalDeliveryOfficeName",
                "employeeNumber", "employeeId"
            };

            // Properties aus Regex extrahieren
            var fromRegex = propertiesToLoadRegex
                .Split('|')
                .Select(propertyName => propertyName.TrimStart('^').TrimEnd('$'))
                .Union(defaultProps);

            // Properties aus Konfiguration extrahieren
            var fromConfig = applicationConfiguration?
                .GetValue<string>("technologies.activeDirectory.propertiesToLoad", string.Empty)
                .Split('|')
                .Select(propertyName => propertyName.TrimStart('^').TrimEnd('$')) 
                ?? Array.Empty<string>();

            // Union and the hash set compare exactly and case-sensitively, so mail and Mail would
            // both stay. When applicationConfiguration is null, the ?. chain yields null and
            // fromConfig is an empty array.
            propertiesToLoad = fromRegex.Union(fromConfig).ToHashSet().ToArray();
            // Anchors every name, so an unanchored input such as extensionAttribute2 now matches
            // only the whole name.
            propertiesToLoadRegex = string.Join("|", propertiesToLoad.Select(p => $"^{p}$"));

            return propertiesToLoadRegex;
        }
        
        /// <summary>
        /// Accepts any scan resource, null included, without looking at it.
        /// </summary>
        public void InitializeScanResource(ScanResourceData scanResource)
        {
            // Fake AD the operation as is it is not necessary.
        }

        /// <summary>
        /// Returns the last value of the entry's objectSid property, matched case-insensitively, or
        /// null when that property is missing or has no values. An unknown path throws
        /// ActiveDirectoryObjectNotFoundException.
        /// </summary>
        public string GetLdapPathSid(string ldapPath)
        {
            string value = null;
            if (activeDirectoryNodes.TryGetValue(ldapPath, out ActiveDirectoryEntryData adData))
            {
                try
                {
                    // First throws when the property is missing, and Last throws when Values is
                    // empty; the catch turns both cases into null.
                    value = adData.Properties.First(p => p.Name.Equals("objectSid", StringComparison.OrdinalIgnoreCase)).Values.Last();
                }
                catch
                {
                    value = null;
                }
            }
            else
            {
                throw new ActiveDirectoryObjectNotFoundException();
            }
            return value;
        }

        /// <summary>
        /// Resolves a domain key to a dotted domain name by reading back the DC parts of the domain
        /// root's path. An empty name picks the first entry of domainNodes, whose order is not
        /// defined.
        /// </summary>
        public string GetFullQualifiedDomainName(string domainName)
        {
            if (domainName == null)
            {
                throw new ArgumentNullException(nameof(domainName));
            }

            string result = null;
            if (string.IsNullOrEmpty(domainName) && domainNodes.Count > 0)
            {
                result = domainNodes.First().Value.LdapPath;
            }
            // An exact key match (dotted name, dc value or leftmost label, ignoring case) takes
            // precedence over the empty-name choice.
            if (domainNodes.TryGetValue(domainName, out ActiveDirectoryEntryData domainEntryData))
            {
                result = domainEntryData.LdapPath;
            }

            if (!string.IsNullOrEmpty(result))
            {
                // Example: a path whose part after the host is DC=Test,DC=Domain gives
                // /DC=Test,DC=Domain, then DC=Test.Domain, then Test.Domain. Only ,DC= written in
                // upper case is replaced.
                return new Uri(result).AbsolutePath.Trim('/').Replace(",DC=", ".").Replace("DC=", string.Empty);
            }

            // Null when no domain matches, including an empty name with no domains loaded.
            return null;
        }

        /// <summary>
        /// Same lookup as GetFullQualifiedDomainName, but returns the stored LDAP path unchanged
        /// instead of a dotted name.
        /// </summary>
        public string GetDomainLdapPath(string domainName)
        {
            if (domainName == null)
            {
                throw new ArgumentNullException(nameof(domainName));
            }

            if (string.IsNullOrEmpty(domainName) && domainNodes.Count > 0)
            {
                return domainNodes.First().Value.LdapPath;
            }
            if (domainNodes.TryGetValue(domainName, out ActiveDirectoryEntryData domainEntryData))
            {
                return domainEntryData.LdapPath;
            }

            return null;
        }
        
        /// <summary>
        /// Lists the direct children of the resource's tree node; getEntry throws a
        /// DirectoryServicesCOMException when the Uri is not in the tree. Each child keeps the
        /// parent's SiteId, and the order follows the dictionary, which is not defined.
        /// </summary>
        public ScanResourceData[] GetChildren(ScanResourceData scanResource, string childrenObjectClassRegexPattern)
        {
            return getEntry(scanResource.Uri)
                .ChildEntries
                .Values
                .Select(childEntry =>
                {
                    // Matched case-insensitively through ToLower; First throws when a child has no
                    // objectClass property. The last value decides, e.g. user in top, person,
                    // organizationalPerson, user.
                    PropertyData childObjectClass = childEntry.EntryData.Properties.First(p => p.Name.ToLower() == "objectclass");
                    return new ScanResourceData()
                    {
                        Uri = childEntry.EntryData.LdapPath,
                        SiteId = scanResource.SiteId,
                        IsFolder = !documentClassNames.Contains(childObjectClass.Values.Last())
                    };
                })
                .ToArray();
        }

        /// <summary>
        /// Returns every property of the entry by name. ToDictionary throws if two properties share
        /// exactly the same name. The value arrays are the stored ones, so changing them changes
        /// the entry. An entry with null Properties yields an empty dictionary.
        /// </summary>
        public IDictionary<string, string[]> GetProperties(ScanResourceData scanResource, string propertyNameRegexPattern)
        {
            if (activeDirectoryNodes.TryGetValue(scanResource.Uri, out ActiveDirectoryEntryData activeDirectoryEntryData))
            {
                return activeDirectoryEntryData.Properties?.ToDictionary(p => p.Name, p => p.Values) ?? new Dictionary<string, string[]>();
            }
            else
            {
                throw new ActiveDirectoryObjectNotFoundException();
            }
        }
        
        /// <summary>
        /// Returns the entry's ACL after widening its inheritance flags, cloned when the clone
        /// service is present. An unknown path throws, with the Uri in the message.
        /// </summary>
        public AccessControlListData GetAcl(ScanResourceData scanResource)
        {
            if (activeDirectoryNodes.TryGetValue(scanResource.Uri, out ActiveDirectoryEntryData adEntryData))
            {
                // Without the clone service this is the stored object, so the flag change below
                // also alters the stored ACL.
                AccessControlListData accessControlListData = this.clone?.CloneObject(adEntryData.Acl) ?? adEntryData.Acl;

                if (accessControlListData != null)
                {
                    foreach (AccessControlListEntryData ace in accessControlListData.Aces)
                    {
                        // In InheritanceFlags, ContainerInherit is 1 and ObjectInherit is 2. If
                        // either bit is set, the whole byte becomes 3 and any other bits are
                        // dropped: 1 becomes 3, 5 becomes 3, and 0 stays 0.
                        if ((ace.HierarchyFlags & (byte)InheritanceFlags.ContainerInherit) != 0 || (ace.HierarchyFlags & (byte)InheritanceFlags.ObjectInherit) != 0)
                        {
                            ace.HierarchyFlags = (byte)(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
                        }
                    }
                }

                return accessControlListData;
            }
            else
            {
                throw new ActiveDirectoryObjectNotFoundException(scanResource.Uri);
            }
        }
        
        /// <summary>
        /// Delegates to DeleteObject(string) with the resource's Uri.
        /// </summary>
        public void DeleteObject(ScanResourceData scanResource)
        {
            this.DeleteObject(scanResource.Uri);
        }

        // "objectLdapPath": "LDAP://DC=Test,DC=Domain/CN=test_1", "newParentLdapPath": "LDAP://DC=Test,DC=Domain/CN=Users", 
        public void MoveObject(string objectLdapPath, string newParentLdapPath)
        {
            string parentLdapPath = LdapExtension.GetLdapParentPath(objectLdapPath);
            
            // The new path keeps the RDN prefix of the object being moved, such as "CN=" or "OU=".
            string newObjectLdapPath = LdapExtension.GetLdapCombinedPath(newParentLdapPath, objectLdapPath.Split('/').Last().Substring(0, 3) + LdapExtension.GetLdapName(objectLdapPath));
            
            
            // Both the old and the new parent must exist in the tree; getEntry throws otherwise,
            // before anything has been changed.
            InMemoryEntry parentEntry = this.getEntry(parentLdapPath);
            InMemoryEntry newParentEntry = this.getEntry(newParentLdapPath);
            
            
            int lengthIndexOfFirstCharacter = LdapExtension.GetLdapNextIndexOfCharacterInPath(objectLdapPath, '=', 0);
            int lastCharacter = LdapExtension.GetLdapNextIndexOfCharacterInPath(objectLdapPath, ',', 0);

            // The key runs from two characters before the found '=' up to, but not including, the
            // found ','; the attribute type before '=' must therefore be two characters long, as
            // CN or OU are, to match the tree's RDN keys. With '=' at index i and ',' at index j,
            // the key is Substring(i - 2, j - i + 2).
            string objectKeyPath = objectLdapPath.Substring(lengthIndexOfFirstCharacter - 2, lastCharacter - lengthIndexOfFirstCharacter + 2);
            
            //remove from original position
            parentEntry.ChildEntries.TryRemove(objectKeyPath,out InMemoryEntry entryData);
            
            //insert to new position
            newParentEntry.ChildEntries[objectKeyPath] = entryData;
            
            //do same with active directory nodes
            activeDirectoryNodes.TryRemove(objectLdapPath, out var node);

            // The moved node gets its new LdapPath, and entries below it are re-keyed with
            // paths under the new position. Other properties are kept.
            node.LdapPath = newObjectLdapPath;
            // The moved tree node keeps its own children and the same entry objects, so only the
            // flat index needs re-keying.
            activeDirectoryNodes[newObjectLdapPath] = node;

            string oldDn = objectLdapPath.Split('/').Last();
            string newDn = newObjectLdapPath.Split('/').Last();
            string newPathPrefix = newObjectLdapPath.Substring(0, newObjectLdapPath.Length - newDn.Length);
            // Descendants are the keys whose DN ends with a comma followed by the old DN, ignoring
            // case; ToList takes a snapshot, so keys added inside the loop are not visited.
            foreach (string descendantKey in activeDirectoryNodes.Keys.Where(k => k.Split('/').Last().EndsWith("," + oldDn, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (activeDirectoryNodes.TryRemove(descendantKey, out var descendantNode))
                {
                    string descendantDn = descendantKey.Split('/').Last();
                    // Swaps the old DN tail for the new one. Example: CN=u,OU=A,DC=x, with
                    // OU=A,DC=x moved so that its new DN is OU=A,OU=B,DC=x, becomes the prefix
                    // plus CN=u,OU=A,OU=B,DC=x.
                    string descendantNewPath = newPathPrefix + descendantDn.Substring(0, descendantDn.Length - oldDn.Length) + newDn;
                    descendantNode.LdapPath = descendantNewPath;
                    activeDirectoryNodes[descendantNewPath] = descendantNode;
                }
            }
        }
        
        
        /// <summary>
        /// Sets each given property on the entry. A property with the same name, compared
        /// case-insensitively, gets the given values; otherwise a new property is appended.
        /// Properties not named in propertyValues are left alone, and an unknown Uri throws
        /// ActiveDirectoryObjectNotFoundException.
        /// </summary>
        public void SetProperties(ScanResourceData scanResource, IDictionary<string, string[]> propertyValues)
        {
            if (activeDirectoryNodes.TryGetValue(scanResource.Uri, out ActiveDirectoryEntryData adEntryData))
            {
                foreach (KeyValuePair<string, string[]> propertyValue in propertyValues)
                {
                    PropertyData existing = adEntryData.Properties?.FirstOrDefault(p => p.Name.Equals(propertyValue.Key, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        // The caller's array is stored as it is, not copied.
                        existing.Values = propertyValue.Value;
                    }
                    else
                    {
                        // The result of the Add extension is assigned back, starting from an empty
                        // array when Properties is null.
                        adEntryData.Properties = (adEntryData.Properties ?? Array.Empty<PropertyData>()).Add(new PropertyData() { Name = propertyValue.Key, Values = propertyValue.Value });
                    }
                }
            }
            else
            {
                throw new ActiveDirectoryObjectNotFoundException();
            }
        }
        
        /// <summary>
        /// Adds before removing, because object initializer members run in order; an exception from
        /// AddMembers therefore skips the removal. A null or empty list skips its step and reports
        /// an empty array.
        /// </summary>
        public ChangedGroupMembersData ChangeGroupMembers(string ldapPath, string[] membersToAdd, string[] membersToRemove)
        {
            ChangedGroupMembersData changedGroupMembersData = new ChangedGroupMembersData
            {
                AddedMemberAccountDistinguishedNames = (membersToAdd != null && membersToAdd.Length > 0) ? this.AddMembers(ldapPath, membersToAdd).AddedMemberAccountDistinguishedNames : Array.Empty<string>(),
                RemovedMemberAccountDistinguishedNames = (membersToRemove != null && membersToRemove.Length > 0) ? this.RemoveMembers(ldapPath, membersToRemove).RemovedMemberAccountDistinguishedNames : Array.Empty<string>()
            };
            return changedGroupMembersData;
        }
        /// <summary>
        /// Same as the path overload, but goes through the resource overloads, which use the
        /// group's Uri.
        /// </summary>
        public ChangedGroupMembersData ChangeGroupMembers(ScanResourceData group, string[] membersToAdd, string[] membersToRemove)
        {
            ChangedGroupMembersData changedGroupMembersData = new ChangedGroupMembersData
            {
                AddedMemberAccountDistinguishedNames = (membersToAdd != null && membersToAdd.Length > 0) ? this.AddMembers(group, membersToAdd).AddedMemberAccountDistinguishedNames : Array.Empty<string>(),
                RemovedMemberAccountDistinguishedNames = (membersToRemove != null && membersToRemove.Length > 0) ? this.RemoveMembers(group, membersToRemove).RemovedMemberAccountDistinguishedNames : Array.Empty<string>()
            };
            return changedGroupMembersData;

        }

        /// <summary>
        /// Deletes a leaf entry from both the tree and the flat index; domain objects and entries
        /// with children are refused.
        /// </summary>
        public void DeleteObject(string ldapPath)
        {
            // For a path in neither structure, getEntry throws its not-found
            // DirectoryServicesCOMException here, so that is the error reported for unknown paths.
            if (!activeDirectoryNodes.TryGetValue(ldapPath, out ActiveDirectoryEntryData adEntryData) && getEntry(ldapPath) != null)
            {
                throw new Exception($"inconsistent in memory AD data: ActiveDirectoryEntryData for {ldapPath} does not exist but the InMemoryEntry exists");
            }
            InMemoryEntry dirEntry;
            try
            {
                dirEntry = getEntry(ldapPath);
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                throw new Exception($"inconsistent in memory AD data: ActiveDirectoryEntryData for {ldapPath} does exist but the InMemoryEntry not");
            }

            // CN= or OU= is searched for anywhere in the path, ignoring case, so a path made only
            // of DC parts counts as a domain object.
            string ldapPathToUpper = ldapPath.ToUpper();
            if (!ldapPathToUpper.Contains("CN=") && !ldapPathToUpper.Contains("OU="))
            {
                string message = $"domain object \"{ldapPath}\" will not be deleted!";
                logger?.Warning(GetType().Name, message);
                throw new NotSupportedChangeActiveDirectoryOperation(message);
            }
            // Only leaves can be deleted, so no descendant is ever left in the flat index after
            // its ancestor has gone.
            if (dirEntry.ChildEntries != null && dirEntry.ChildEntries.Count > 0)
            {
                throw buildDirectoryServicesComExceptionWithHresult($"object {ldapPath} does not exist", unchecked((int)0x80072015));
            }
            // Removes from the tree first, then from the flat index; if RemoveEntry throws, the
            // index entry stays.
            this.RemoveEntry(ldapPath);
            activeDirectoryNodes.TryRemove(ldapPath, out ActiveDirectoryEntryData _);
        }

        /// <summary>
        /// Edits the stored ACL of one resource: it may swap the owner, remove explicit ACEs and
        /// add missing ones, and it writes the result back only when something changed.
        /// </summary>
        public void ChangeSecurity(
            ScanResourceData scanResource,
            AccountReferenceData[] ownerAccountReferences,
            bool changeChildrenOwner, bool changeDocumentsOwner,
            AccessControlListEntryData[] removeAccessControlListEntries,
            AccessControlListEntryData[] addAccessControlListEntries,
            AccessControlListEntryData[] requiredAccessControlListEntries)
        {
            // Read twice so that, with the clone service present, the current list stays untouched
            // while a separate copy is modified; both carry the widened inheritance flags from
            // GetAcl.
            AccessControlListData currentAccessControlList = GetAcl(scanResource);
            AccessControlListData modifiedAccessControlList = GetAcl(scanResource);
            List<AccessControlListEntryData> newAces = modifiedAccessControlList.Aces.ToList();
            
            // The pair is read as old owner, then new owner, and is used only when exactly two
            // references are given.
            AccountReferenceData oldOwner = (ownerAccountReferences != null && ownerAccountReferences.Length == 2) ? ownerAccountReferences[0] : null ;
            AccountReferenceData newOwner = (ownerAccountReferences != null && ownerAccountReferences.Length == 2) ? ownerAccountReferences[1] : null ;

            string currentOwnerId = currentAccessControlList.OwnerAccountReference.Id;

            bool isModified = false;

            // The owner is replaced only when the current owner's Id equals the old owner's Id and
            // differs from the new one, using ordinal, case-sensitive comparison. Example: with
            // current owner S1, the pair (S1, S2) sets S2, while (S3, S2) or (S1, S1) changes
            // nothing.
            if (newOwner != null && oldOwner != null && currentOwnerId.Equals(oldOwner.Id) && !currentOwnerId.Equals(newOwner.Id))
            {
                modifiedAccessControlList.OwnerAccountReference = newOwner;
                
                isModified = true;
            }

            if (removeAccessControlListEntries != null)
            {
                // For a list that is not protected, asking to remove any inherited ACE fails the
                // whole call before anything is removed; for a protected list, inherited entries
                // in the request are simply skipped below.
                if (!currentAccessControlList.IsProtected)
                {
                    List<AccessControlListEntryData> removedInherited = new List<AccessControlListEntryData>(removeAccessControlListEntries).FindAll(ace => ace.IsInherited);
                    if (removedInherited.Count > 0)
                    {
                        string errorMessage = ": Please use SetObjectSecurity if an inherited entry shall be removed\n" + scanResource.Uri + "\n" + JsonConvert.SerializeObject(removedInherited, Formatting.Indented) + " ";
                        LogError(errorMessage);
                        throw new NotSupportedChangeActiveDirectoryOperation(errorMessage);
                    }
                }

                foreach (AccessControlListEntryData removeAccessControlListEntry in removeAccessControlListEntries)
                {
                    if (!removeAccessControlListEntry.IsInherited)
                    {
                        // Fills missing ExtendedProperties keys on the caller's own entry before
                        // the comparison.
                        prepareExtendedProperties(removeAccessControlListEntry);

                        int index = -1;

                        // Only the first equal ACE is removed for each requested entry; a second,
                        // equal request removes the next match.
                        for (int i = 0; i < newAces.Count; i++)
                        {
                            if (this.aceComparer.Equals(newAces[i], removeAccessControlListEntry))
                            {
                                index = i;
                                break;
                            }
                        }

                        // A requested entry with no equal ACE is ignored without an error.
                        if (index != -1)
                        {
                            newAces.RemoveAt(index);
                            isModified = true;
                        }
                    }
                }
            }
            
            if (addAccessControlListEntries != null)
            {
                foreach (AccessControlListEntryData addAccessControlListEntry in addAccessControlListEntries)
                {
                    // The entry is added once, unless an equal ACE is already present.
                    if (!newAces.Any(existingAccessControlListEntry => this.aceComparer.Equals(existingAccessControlListEntry, addAccessControlListEntry)))
                    {
                        // Added entries get no ExtendedProperties defaults, unlike entries that
                        // are removed.
                        newAces.Add(addAccessControlListEntry);
                        isModified = true;
                    }
                }
            }
            
            if (isModified)
            {
                modifiedAccessControlList.Aces = newAces.ToArray();

                // Replaces the stored ACL object with the modified one; the widened inheritance
                // flags from GetAcl are stored along with it.
                activeDirectoryNodes[scanResource.Uri].Acl = modifiedAccessControlList;
            }
        }

        /// <summary>
        /// Delegates with the parent's Uri.
        /// </summary>
        public void CreateObject(ScanResourceData parent, string objectClass, string name, IDictionary<string,object[]> properties = null)
        {
            CreateObject(parent.Uri,objectClass,name,properties);
        }
        
        /// <summary>
        /// Create LDAP object of given objectClass below its parent with the given name. <para/>
        /// Optional properties (property name as key) will be set to the relating values.
        /// </summary>
        /// <param name="parentLdapPath"></param>
        /// <param name="objectClass"></param>
        /// <param name="name"></param>
        /// <param name="properties"></param>
        /// <exception cref="ArgumentException"></exception>
        public void CreateObject(string parentLdapPath, string objectClass, string name, IDictionary<string,object[]> properties = null)
        {
            // Checks, in order: the arguments, the parent in the flat index, the parent in the
            // tree, that the LDAP path is free, and that the tree key is free; only then does it
            // build the entry and store it in both structures.
            if (string.IsNullOrEmpty(objectClass) || string.IsNullOrEmpty(parentLdapPath) || string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("missing objectClass parentLdapPath or name");
            }
            // check if parent node exists
            if (!activeDirectoryNodes.TryGetValue(parentLdapPath, out ActiveDirectoryEntryData parentADEntryData))
            {
                string errorMessage = $"can't create object of type {objectClass} because parent \"{parentLdapPath}\" does not exist";
                logError(errorMessage);
                // A parent missing from the index is reported with HRESULT 0x80072030, the same
                // code getEntry uses for missing objects.
                throw buildDirectoryServicesComExceptionWithHresult(errorMessage, unchecked((int)0x80072030));
            }

            if (!EntryExists(parentLdapPath))
            {
                string errorMessage = $"Inconsistent in memory data: activeDirectoryNodes contains \"{parentLdapPath}\" (as expected) but the corresponding InMemoryEntry does not exist";
                logError(errorMessage);
                throw new Exception(errorMessage);
            }

            // check if ldapPath of new object would already exist

            bool isOu = this.isOu(objectClass);
            Tuple<string, string> ldapPathAndDistinguishedName = this.buildObjectLdapPath(parentLdapPath, name, isOu);
            string objectLdapPath = ldapPathAndDistinguishedName.Item1;
            
            // A path that differs only in case counts as already existing, because the index
            // ignores case.
            if (activeDirectoryNodes.TryGetValue(objectLdapPath, out ActiveDirectoryEntryData existingADEntryData))
            {
                string errorMessage = $"can't create object of type {objectClass} because \"{objectLdapPath}\" already exists";
                logError(errorMessage);
                throw buildDirectoryServicesComExceptionWithHresult(errorMessage, unchecked((int)0x80071392));
            }

            InMemoryEntry parentEntry = this.getEntry(parentLdapPath);
            
            string dirKeyName;
            // The tree key must equal the RDN that getEntry later splits out of the path, so it
            // uses the same prefix as buildObjectLdapPath.
            if (isOu)
            {
                dirKeyName = $"OU={name}";
            }
            else
            {
                dirKeyName = $"CN={name}";
            }
            
            if (parentEntry.ChildEntries.ContainsKey(dirKeyName))
            {
                string errorMessage = $"Inconsistent in memory data: activeDirectoryNodes does not contain \"{objectLdapPath}\" (as expected for a new object) but parent InMemoryEntry \"{parentLdapPath}\" contains it already as child";
                logError(errorMessage);
                throw new Exception(errorMessage);
            }

            List<PropertyData> propertyDatas = new List<PropertyData>();
            if (properties != null && properties.Count>0)
            {
                foreach (KeyValuePair<string, object[]> property in properties)
                {
                    // Every given property needs at least one value; each value is turned into a
                    // string with ToString.
                    if (property.Value == null || property.Value.Length == 0)
                    {
                        throw new ArgumentException($"error creating new AD object \"{name}\" of type {objectClass}: missing Value(s) for property \"{property.Key}\"");
                    }
                    string[] valuesAsStrings = property.Value.Select(item => item.ToString()).ToArray();
                    propertyDatas.Add(new PropertyData()
                    {
                        Id = 0,
                        Name = property.Key,
                        Values = valuesAsStrings
                    });
                }
            }
            else
            {
                // An empty dictionary lets the ContainsKey checks below run without null checks.
                properties = new Dictionary<string, object[]>();
            }
            
            //add mandatory properties...
            if (!properties.ContainsKey("objectClass"))
            {
                propertyDatas.Add(new PropertyData()
                {
                    Id = 0,
                    Name = "objectClass",
                    Values = new[] { objectClass }
                });
            }
            // Each mandatory property (objectClass, cn, distinguishedName) is added only when the
            // caller's dictionary has no such key, judged by that dictionary's own comparer; cn
            // gets the name even for an organizational unit.
            if (!properties.ContainsKey("cn"))
            {
                propertyDatas.Add(new PropertyData()
                {
                    Id = 0,
                    Name = "cn",
                    Values = new[] { name }
                });
            }

            if (!properties.ContainsKey("distinguishedName"))
            {
                // distinguishedName defaults to the full DN of the new object.
                propertyDatas.Add(new PropertyData()
                {
                    Id = 0,
                    Name = "distinguishedName",
                    Values = new[] { ldapPathAndDistinguishedName.Item2 }
                });
            }

            // create new document / folder
            ActiveDirectoryEntryData adEntryData = new ActiveDirectoryEntryData()
            {
                LdapPath = objectLdapPath,
                Acl = this.clone?.CloneObject(parentADEntryData.Acl) ?? parentADEntryData.Acl,
                Properties = propertyDatas.ToArray()
            };

            // The new entry takes the parent's ACL: as a clone when the clone service is present,
            // otherwise as a shared reference, so in-place changes to one then affect the other.
            activeDirectoryNodes[objectLdapPath] = adEntryData;

            InMemoryEntry childEntry = new InMemoryEntry()
            {
                EntryData = adEntryData
            };

            // Registered in the tree last; the new node starts without children.
            parentEntry.ChildEntries[dirKeyName] = childEntry;
        }

        /// <summary>
        /// Delegates with the group's Uri.
        /// </summary>
        public ChangedGroupMembersData RemoveMembers(ScanResourceData group, string[] membersToRemove)
        {
            return RemoveMembers(group.Uri, membersToRemove);
        }
        
        /// <summary>
        /// removes member ldap pathes from group
        /// </summary>
        /// <param name="groupLdapPath"></param>
        /// <param name="membersToRemove"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="Exception"></exception>
        public ChangedGroupMembersData RemoveMembers(string groupLdapPath, string[] membersToRemove)
        {
            // Removes each listed DN from the group's member property, and the group's own DN from
            // each member's memberOf. Members are found by rebuilding their LDAP path from the DN,
            // with the DC parts joined by dots as the host. Any inconsistency throws, and the
            // catch below logs it once more before rethrowing.
            if (membersToRemove == null || membersToRemove.Length == 0)
            {
                throw new ArgumentException("membersToRemove is null or empty");
            }
            if (!activeDirectoryNodes.TryGetValue(groupLdapPath, out ActiveDirectoryEntryData adGroupEntryData))
            {
                logError($"group \"{groupLdapPath}\" does not exist");
                throw new Exception($"group \"{groupLdapPath}\" does not exist");
            }
            
            List<string> removedMembers = new List<string>();
            int membersRemovedCount = 0;
            
            try
            {
                // get member property of adGroupEntry
                PropertyData memberProperty = adGroupEntryData.Properties.FirstOrDefault(p => p.Name == "member");
                // The property name is matched case-sensitively; a group without members fails
                // even when nothing would need removing.
                if (memberProperty == null || memberProperty.Values.Length == 0)
                {
                    logError($"can't remove member(s) from \"{groupLdapPath}\", group has no members");
                    throw new Exception($"can't remove member(s) from \"{groupLdapPath}\", group has no members");
                }

                // copy member ldap pathes into list for "easier" handling...
                List<string> memberLdapPathList = new List<string>(memberProperty.Values);
                
                // memberOf is edited for each member at once, but the group's member list is
                // written only after the loop, so an exception midway leaves the group unchanged
                // while earlier members have already lost the group DN.
                foreach (string memberToRemove in membersToRemove)
                {
                    membersRemovedCount++;
                    // List.Remove compares exactly and case-sensitively, and removes only the
                    // first occurrence.
                    if (memberLdapPathList.Remove(memberToRemove))
                    {
                        // get ldap path of member from LDAP domain path of member...
                        List<string> domainnameItems = memberToRemove.Replace("\\,", "\\2C").Split(',').Where(name => name.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(name => name.Remove(0,3)).ToList();
                        string fullQualifiedDomainName = $"LDAP://{String.Join(".",domainnameItems)}/{memberToRemove}";
                        
                        // groupDn is the DN after the last '/', the form kept in members'
                        // memberOf.
                        string groupDn = groupLdapPath.Split('/').Last();

                        // get member AD entry
                        activeDirectoryNodes.TryGetValue(fullQualifiedDomainName, out ActiveDirectoryEntryData memberAdEntry);
                        
                        // get memberOf property of member
                        PropertyData memberOfProperty;
                        if (memberAdEntry == null)
                        {
                            string errorMessage = $"Inconsistent in memory data: group \"{groupLdapPath}\" had member \"{memberToRemove}\" but \"{fullQualifiedDomainName}\" does not exist in activeDirectoryNodes";
                            logError(errorMessage);
                            throw new Exception(errorMessage);
                        }
                        memberOfProperty = memberAdEntry.Properties.FirstOrDefault(p => p.Name == "memberOf");
                        // memberOf must contain the group DN exactly, case included, or the data
                        // counts as inconsistent.
                        if (memberOfProperty == null || memberOfProperty.Values.Length == 0 || !memberOfProperty.Values.Contains(groupDn))
                        {
                            string errorMessage = $"Inconsistent in memory data: object \"{fullQualifiedDomainName}\" had been member of {groupLdapPath} but does not contain corresponding memberOf data";
                            logError(errorMessage);
                            throw new Exception(errorMessage);
                        }
                        // remove groupDn of current group from memberOf list of member
                        memberOfProperty.Values = memberOfProperty.Values.Where(item => !item.Equals(groupDn)).ToArray();
                        // Every occurrence of groupDn has been dropped from memberOf; only DNs
                        // actually found in the group are reported.
                        removedMembers.Add(memberToRemove);
                        
                    }
                    else
                    {
                        // Names that are not in the group are logged and skipped.
                        logWarning($"No member \"{memberToRemove}\" in group \"{adGroupEntryData.LdapPath}\"");
                    }
                }

                // update group entry by member list
                memberProperty.Values = memberLdapPathList.ToArray();
            }
            catch (Exception ex)
            {
                // Errors are logged here and thrown again.
                logError($"can't remove member(s) from \"{groupLdapPath}\" {ex}");
                throw;
            }

            // check if all membersToRemove removed
            if (membersRemovedCount != membersToRemove.Length)
            {
                throw new Exception($"only {membersRemovedCount} members of {membersToRemove.Length} removed from {groupLdapPath}");
            }

            return new ChangedGroupMembersData { RemovedMemberAccountDistinguishedNames = removedMembers.ToArray() };
        }

        /// <summary>
        /// Delegates with the group's Uri.
        /// </summary>
        public ChangedGroupMembersData AddMembers(ScanResourceData group, string[] membersToAdd)
        {
            return AddMembers(group.Uri, membersToAdd);
        }
        /// <summary>
        /// adds member ldap pathes to group
        /// </summary>
        /// <param name="groupLdapPath"></param>
        /// <param name="membersToAdd"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="Exception"></exception>
        public ChangedGroupMembersData AddMembers(string groupLdapPath, string[] membersToAdd)
        {
            // Adds each DN to the group's member property and the group DN to the member's
            // memberOf, creating either property when it is missing. Names already present,
            // compared case-insensitively, are logged and counted but not reported as added.
            // Unlike RemoveMembers, the group list is rewritten after each member, so members
            // handled before an exception stay added on both sides.
            if (membersToAdd == null || membersToAdd.Length == 0)
            {
                throw new ArgumentException("membersToAdd is null or empty");
            }

            if (!activeDirectoryNodes.TryGetValue(groupLdapPath, out ActiveDirectoryEntryData adGroupEntryData))
            {
                string errorMessage = $"group \"{groupLdapPath}\" does not exist";
                logError(errorMessage);
                // A missing group gives a DirectoryServicesCOMException with HRESULT 0x80072015,
                // as a missing member does below.
                throw buildDirectoryServicesComExceptionWithHresult(errorMessage,unchecked((int)0x80072015));
            }

            List<string> addedMembersDistinguishedNames = new List<string>();
            int membersAddedCount = 0;
            
            // create property member 
            PropertyData memberProperty = adGroupEntryData.Properties.FirstOrDefault(p => p.Name == "member");
            // member is looked up case-sensitively; if it is missing, an empty one is created and
            // appended with the Add extension.
            if (memberProperty == null)
            {
                // create property
                memberProperty = new PropertyData()
                {
                    Id = 0,
                    Name = "member",
                    Values = new string[] { }
                };
                adGroupEntryData.Properties = adGroupEntryData.Properties.Add(memberProperty);
            }
            
            // copy member ldap pathes into list for "easier" handling...
            List<string>memberLdapPathList = new List<string>(memberProperty.Values);

            // iterate though members
            foreach(string memberToAdd in membersToAdd)
            {
                // check if already member...
                if (memberLdapPathList.Contains(memberToAdd, StringComparer.OrdinalIgnoreCase))
                {
                    logWarning($"\"{memberToAdd}\" is already member of group \"{adGroupEntryData.LdapPath}\"");
                    membersAddedCount++;
                    continue;
                }
                // get ldap path of member from LDAP domain path of member...
                List<string> domainnameItems = memberToAdd.Replace("\\,", "\\2C").Split(',').Where(name => name.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(name => name.Remove(0, 3)).ToList();
                string fullQualifiedDomainName = $"LDAP://{String.Join(".", domainnameItems)}/{memberToAdd}";

                string groupDn = groupLdapPath.Split('/').Last();

                // get member AD entry
                activeDirectoryNodes.TryGetValue(fullQualifiedDomainName, out ActiveDirectoryEntryData memberAdEntry);
                
                // get memberOf property of member
                PropertyData memberOfProperty;
                if (memberAdEntry == null)
                {
                    string errorMessage = $"new member \"{fullQualifiedDomainName}\" for group \"{groupLdapPath}\" does not exist in activeDirectoryNodes";
                    logError(errorMessage);
                    throw buildDirectoryServicesComExceptionWithHresult(errorMessage,unchecked((int)0x80072015));
                }
                memberOfProperty = memberAdEntry.Properties.FirstOrDefault(p => p.Name == "memberOf");
                // A member that already lists this group in memberOf, matched exactly, while the
                // group lacks the member is treated as inconsistent.
                if (memberOfProperty != null && memberOfProperty.Values.Length > 0 && memberOfProperty.Values.Contains(groupDn))
                {
                    string errorMessage = $"Inconsistent in memory data: object \"{fullQualifiedDomainName}\" is not member of {groupLdapPath} but contains this group in the memberOf data";
                    logError(errorMessage);
                    throw new Exception(errorMessage);
                }
                if (memberOfProperty == null)
                {
                    memberOfProperty = new PropertyData()
                    {
                        Id = 0,
                        Name = "memberOf",
                        Values = new string[] { }
                    };
                    memberAdEntry.Properties = memberAdEntry.Properties.Add(memberOfProperty);
                }
                // add groupDn of current group to memberOf list of member
                memberOfProperty.Values = memberOfProperty.Values.Append(groupDn).ToArray();

                // add member
                memberLdapPathList.Add(memberToAdd);

                // update group entry by member list
                memberProperty.Values = memberLdapPathList.ToArray();

                membersAddedCount++;

                addedMembersDistinguishedNames.Add(memberToAdd);
            }
            // check if all membersToAdd added
            if (membersAddedCount != membersToAdd.Length)
            {
                throw new Exception($"only {membersAddedCount} members of {membersToAdd.Length} added  {groupLdapPath}");
            }
            // return result
            return new ChangedGroupMembersData { AddedMemberAccountDistinguishedNames = addedMembersDistinguishedNames.ToArray() };
        }
        
        /// <summary>
        /// linear search over all entries
        /// </summary>
        /// <param name="directoryEntryLdapPath"></param>
        /// <param name="filterPropertyName"></param>
        /// <param name="filterPropertyValue"></param>
        /// <param name="outputPropertyName"></param>
        /// <returns>(outputProperty) first match where (filterProperty == filterPropertyValue) </returns>
        public string[] SearchObjectProperty(string directoryEntryLdapPath, string filterPropertyName, string filterPropertyValue, string outputPropertyName)
        {
            // Walks the flat index in its undefined order. A null directoryEntryLdapPath searches
            // every entry; otherwise only paths ending with it are checked, using the
            // culture-sensitive, case-sensitive EndsWith(string).
            foreach(ActiveDirectoryEntryData activeDirectoryEntryData in activeDirectoryNodes.Values)
            {
                if (directoryEntryLdapPath == null || activeDirectoryEntryData.LdapPath.EndsWith(directoryEntryLdapPath))
                {
                    // Only the last value of the filter property is compared, ignoring case, so an
                    // entry with several values matches only on its last one.
                    PropertyData objectProperty = activeDirectoryEntryData.Properties.FirstOrDefault(p => p.Name.Equals(filterPropertyName, StringComparison.OrdinalIgnoreCase) && p.Values?.LastOrDefault() != null && string.Equals(p.Values.LastOrDefault(), filterPropertyValue, StringComparison.OrdinalIgnoreCase));
                    if (objectProperty != null)
                    {
                        PropertyData allowedToActOnBehalfProperty = activeDirectoryEntryData.Properties.FirstOrDefault(p => p.Name.Equals(outputPropertyName, StringComparison.OrdinalIgnoreCase));
                        // A matching entry without the output property does not end the search,
                        // and the next entry is tried. The stored array is returned, not a copy.
                        if (allowedToActOnBehalfProperty != null)
                        {
                            return allowedToActOnBehalfProperty.Values;
                        }
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Collects the InMemoryActiveDirectorySchema tables into one list, tagging each group with
        /// its own number from 1 to 5 in the order of the calls below.
        /// </summary>
        public TechnologyConfigurationData GetTechnologyConfiguration(string uri, string propertyNameRegex)
        {
            TechnologyConfigurationData technologyConfigurationData = new TechnologyConfigurationData();

            List<TechnologyConfigurationValueData> configurationValues = new List<TechnologyConfigurationValueData>(getObjectClassNames());
            configurationValues.AddRange(getPropertyNames());
            configurationValues.AddRange(getExtendedRightNames());
            configurationValues.AddRange(getPropertySetNames());
            configurationValues.AddRange(getValidatedRightNames());

            technologyConfigurationData.ConfigurationValues = configurationValues.ToArray();
            
            return technologyConfigurationData;
        }

        /// <summary>
        /// True when the path resolves to a tree node; any failure of getEntry, a null path
        /// included, gives false. A node that exists only as part of a longer path, without
        /// EntryData, also counts as existing.
        /// </summary>
        public bool EntryExists(string ldapPath)
        {
            try
            {
                getEntry(ldapPath);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        

        /// <summary>
        /// Gets the logger from the service manager after the base load; until this runs, logger
        /// stays null.
        /// </summary>
        protected override void Load()
        {
            base.Load();
            this.logger = base.ServiceManager.GetFeature<ILogger>(true, false);
        }


        /// <summary>
        /// Builds the child's LDAP path and DN by putting OU=name or CN=name in front of the DN
        /// after the parent's last '/'. The name is inserted without escaping. On failure it logs
        /// and returns null.
        /// </summary>
        private Tuple<string, string> buildObjectLdapPath(string parentLdapPath, string name, bool objectIsOu)
        {
            string objectPath;
            string objectName;
            if (objectIsOu)
            {
                objectName = "OU=";
            }
            else
            {
                objectName = "CN=";
            }
            try
            {
                string[] ldapPathParts = parentLdapPath.Split('/');
                int lastPathPartIndex = ldapPathParts.Length - 1;
                string pathPart = ldapPathParts[lastPathPartIndex];
                ldapPathParts[lastPathPartIndex] = objectName + name + "," + pathPart;

                objectPath = string.Join("/", ldapPathParts);
                return new Tuple<string, string>(objectPath, ldapPathParts[lastPathPartIndex]);
            }
            catch (Exception ex)
            {
                logError($"can't build ldap path from parentLdapPath \"{parentLdapPath}\" {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// returns true if objectClass is Ou and false if not
        /// </summary>
        /// <param name="objectClass"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private bool isOu(string objectClass)
        {
            if (string.IsNullOrEmpty(objectClass))
            {
                throw new ArgumentException("objectClass is null or empty");
            }
            // Case-insensitive through ToUpper: organizationalUnit counts as an OU, and every
            // other class gets CN=.
            return objectClass.ToUpper() == "ORGANIZATIONALUNIT";
        }


        /// <summary>
        /// Each of these helpers turns one schema dictionary into configuration values, passing key
        /// and value through with a fixed group number.
        /// </summary>
        private TechnologyConfigurationValueData[] getObjectClassNames()
        {
            List<TechnologyConfigurationValueData> configurationValues = new List<TechnologyConfigurationValueData>();

            foreach (var element in InMemoryActiveDirectorySchema.ClassGuidToSchemaClasses)
            {
                configurationValues.Add(new TechnologyConfigurationValueData(1, element.Key, element.Value));
            }
            return configurationValues.ToArray();
        }
        private TechnologyConfigurationValueData[] getPropertyNames()
        {
            List<TechnologyConfigurationValueData> configurationValues = new List<TechnologyConfigurationValueData>();

            foreach (var element in InMemoryActiveDirectorySchema.PropertyGuidToSchemaProperty)
            {
                configurationValues.Add(new TechnologyConfigurationValueData(2, element.Key, element.Value));
            }
            return configurationValues.ToArray();
        }
        private TechnologyConfigurationValueData[] getExtendedRightNames()
        {
            List<TechnologyConfigurationValueData> configurationValues = new List<TechnologyConfigurationValueData>();

            foreach (var element in InMemoryActiveDirectorySchema.ExtendedRightGuidToExtendedProperty)
            {
                configurationValues.Add(new TechnologyConfigurationValueData(3, element.Key, element.Value));
            }
            return configurationValues.ToArray();
        }
        private TechnologyConfigurationValueData[] getPropertySetNames()
        {
            List<TechnologyConfigurationValueData> configurationValues = new List<TechnologyConfigurationValueData>();

            foreach (var element in InMemoryActiveDirectorySchema.PropertySetGuidToPropertySet)
            {
                configurationValues.Add(new TechnologyConfigurationValueData(4, element.Key, element.Value));
            }
            return configurationValues.ToArray();
        }
        private TechnologyConfigurationValueData[] getValidatedRightNames()
        {
            List<TechnologyConfigurationValueData> configurationValues = new List<TechnologyConfigurationValueData>();

            foreach (var element in InMemoryActiveDirectorySchema.ValidatedRightsGuidToValidatedRight)
            {
                configurationValues.Add(new TechnologyConfigurationValueData(5, element.Key, element.Value));
            }
            return configurationValues.ToArray();
        }
        
        /// <summary>
        /// Follows the path's RDN parts from the root, outermost first. Any failure, such as a
        /// missing key or a null path, becomes a DirectoryServicesCOMException with HRESULT
        /// 0x80072030, which EntryExists relies on to detect absence.
        /// </summary>
        private InMemoryEntry getEntry(string ldapPath)
        {
            try
            {
                string[] relativePathParts = ldapPath.Split('/').Last().Replace("\\,","\\2C").Split(',').Reverse().ToArray();
                InMemoryEntry node = this.rootEntry;
                foreach (string relativePath in relativePathParts)
                {
                    // Keys ignore case but must otherwise match exactly, so a space after a comma
                    // in the path would not match a stored key.
                    node = node.ChildEntries[relativePath];
                }

                return node;
            }
            catch
            {
                throw buildDirectoryServicesComExceptionWithHresult($"object {ldapPath} does not exist", unchecked((int)0x80072030));
            }
        }

        

        /// <summary>
        /// Removes the named node, and with it its whole subtree, from the tree only; the flat
        /// index is not touched, so callers must remove those paths themselves.
        /// </summary>
        public void RemoveEntry(string ldapPath)
        {
            string[] relativePathParts = ldapPath.Split('/').Last().Replace("\\,","\\2C").Split(',').Reverse().ToArray();
            // The last RDN, e.g. CN=bob in CN=bob,OU=Users,DC=x, is the key to remove; the other
            // parts lead to its parent.
            string[] parentPathParts = relativePathParts.Take(relativePathParts.Length - 1).ToArray();
            string entryName = relativePathParts.Last();
            
            InMemoryEntry node = this.rootEntry;
            foreach (string relativePath in parentPathParts)
            {
                // A missing intermediate part throws KeyNotFoundException here, rather than the
                // COM exception used for the last part.
                node = node.ChildEntries[relativePath];
            }
            if (!node.ChildEntries.TryRemove(entryName, out _))
            {
                throw buildDirectoryServicesComExceptionWithHresult($"object {ldapPath} does not exist", unchecked((int)0x80072030));
            }
        }
        
        
        /// <summary>
        /// Changes the given ACE itself, filling only missing keys and keeping any values already
        /// there.
        /// </summary>
        private void prepareExtendedProperties(AccessControlListEntryData accessControlListEntry)
        {
            // values for  "InheritanceObjectType" and "ObjectType" are the same: "00000000-0000-0000-0000-000000000000"
            if (accessControlListEntry.ExtendedProperties == null)
            {
                accessControlListEntry.ExtendedProperties = new Dictionary<string, string>
                {
                    {"InheritanceObjectType", Guid.Empty.ToString()},
                    {"ObjectType", Guid.Empty.ToString()},
                };
            }
            else
            {
                if (!accessControlListEntry.ExtendedProperties.ContainsKey("InheritanceObjectType"))
                {
                    accessControlListEntry.ExtendedProperties["InheritanceObjectType"] = Guid.Empty.ToString();
                }
                if (!accessControlListEntry.ExtendedProperties.ContainsKey("ObjectType"))
                {
                    accessControlListEntry.ExtendedProperties["ObjectType"] = Guid.Empty.ToString();
                }
            }
        }

        /// <summary>
        /// Both helpers write to the logger once Load has run, and always to the console, prefixed
        /// with the class name.
        /// </summary>
        private void logError(string errorMessage)
        {
            logger?.Error(GetType().Name, errorMessage);
            Console.WriteLine($"{GetType().Name}: {errorMessage}");
        }
        private void logWarning(string errorMessage)
        {
            logger?.Warning(GetType().Name, errorMessage);
            Console.WriteLine($"{GetType().Name}: {errorMessage}");
        }
        
        /// <summary>
        /// Exception.HResult has a protected setter, so the value is written to the private
        /// _HResult field through reflection; if the runtime has no such field, the exception keeps
        /// its default HResult.
        /// </summary>
        private DirectoryServicesCOMException buildDirectoryServicesComExceptionWithHresult(string message, int hresult)
        {
            System.Reflection.BindingFlags privateInstance = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var hResultField = typeof(Exception).GetField("_HResult", privateInstance);
            DirectoryServicesCOMException ex = new DirectoryServicesCOMException(message);
            hResultField?.SetValue(ex, hresult);
            return ex;
        }
        
        /// <summary>
        /// Tree node: ChildEntries maps an RDN such as CN=Users to the node below it, ignoring
        /// case. EntryData is null for the root and for nodes that so far exist only as part of a
        /// longer path.
        /// </summary>
        private sealed class InMemoryEntry
        {
            public ConcurrentDictionary<string, InMemoryEntry> ChildEntries { get; } = new ConcurrentDictionary<string, InMemoryEntry>(StringComparer.OrdinalIgnoreCase);
            public ActiveDirectoryEntryData EntryData { get; set; }
        }
    }
}
