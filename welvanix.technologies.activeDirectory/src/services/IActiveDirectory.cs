/*
 * Declares the Active Directory feature that the resource connector fetches from the service
 * manager: reads for scanning (children, properties, ACLs, technology configuration) and writes
 * that create, delete, move and change objects, group members and security. Several operations
 * come in pairs, one taking an LDAP path string and one taking a ScanResourceData.
 */
namespace welvanix.technologies.activeDirectory.services
{
    using System.Collections.Generic;

    using welvanix.core.framework.data.io;
    using welvanix.core.framework.data.security;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.activeDirectory.data;
    using welvanix.technologies.core.data.scanner;
    using welvanix.technologies.core.data.technology;

    public interface IActiveDirectory : IFeature
    {
        /// <summary>
        /// Returns a regex and also hands back a string array of property names through the out
        /// parameter.
        /// </summary>
        string EnhancePropertyNameToLoadRegex(string propertiesToLoadRegex, out string[] propertiesToLoad);
        void InitializeScanResource(ScanResourceData scanResource);
        string GetLdapPathSid(string ldapPath);
        string GetFullQualifiedDomainName(string domainName);
        string GetDomainLdapPath(string domainName);

        ScanResourceData[] GetChildren(ScanResourceData scanResource, string childrenObjectClassRegexPattern);

        /// <summary>
        /// Each property maps to all its values; the resource connector takes the last value of cn,
        /// name and description.
        /// </summary>
        IDictionary<string, string[]> GetProperties(
            ScanResourceData scanResource,
            string propertyNameRegexPattern);

        /// <summary>
        /// The resource connector tells a null result apart from one whose Aces is null or empty.
        /// </summary>
        AccessControlListData GetAcl(ScanResourceData scanResource);

        /// <summary>
        /// properties defaults to null, so an object can be created from class and name alone;
        /// values here are objects, while SetProperties takes strings.
        /// </summary>
        void CreateObject(
            string parentLdapPath,
            string objectClass,
            string name,
            IDictionary<string, object[]> properties = null);

        void CreateObject(
            ScanResourceData parent,
            string objectClass,
            string name,
            IDictionary<string, object[]> properties = null);

        void DeleteObject(string ldapPath);
        void DeleteObject(ScanResourceData scanResource);
        void MoveObject(string objectLdapPath, string newParentLdapPath);

        void SetProperties(ScanResourceData scanResource, IDictionary<string, string[]> propertyValues);

        /// <summary>
        /// Both the add and remove lists go in one call, and the outcome comes back as
        /// ChangedGroupMembersData.
        /// </summary>
        ChangedGroupMembersData ChangeGroupMembers(string ldapPath, string[] membersToAdd, string[] membersToRemove);

        ChangedGroupMembersData ChangeGroupMembers(
            ScanResourceData group,
            string[] membersToAdd,
            string[] membersToRemove);

        ChangedGroupMembersData AddMembers(string ldapPath, string[] membersToAdd);

        ChangedGroupMembersData AddMembers(ScanResourceData group, string[] membersToAdd);

        ChangedGroupMembersData RemoveMembers(string ldapPath, string[] membersToRemove);

        ChangedGroupMembersData RemoveMembers(ScanResourceData group, string[] membersToRemove);

        void ChangeSecurity(
            ScanResourceData scanResource,
            AccountReferenceData[] ownerAccountReferences,
            bool changeChildrenOwner,
            bool changeDocumentsOwner,
            AccessControlListEntryData[] removeAccessControlListEntries,
            AccessControlListEntryData[] addAccessControlListEntries,
            AccessControlListEntryData[] requiredAccessControlListEntries);

        string[] SearchObjectProperty(
            string directoryEntryLdapPath,
            string filterPropertyName,
            string filterPropertyValue,
            string outputPropertyName);

        TechnologyConfigurationData GetTechnologyConfiguration(string uri, string propertyNameRegex);
    }
}
