/*
 * Defines the tenant directory operations the connectors rely on, grouped by object kind: users,
 * groups, directory roles and role assignments, service principals, devices, applications,
 * contacts, licenses and subscriptions, organizations and teams. Reads return Graph model objects,
 * most of them as nullable arrays or single objects. Updates take an id plus a Graph object
 * carrying the changes, and membership and ownership changes take the ids of both sides. The
 * interface extends IDisposable, so an implementation can release whatever it holds.
 */
using Microsoft.Graph.Models;
using Microsoft.Graph.Beta.Models;
using UnifiedRoleDefinition = Microsoft.Graph.Beta.Models.UnifiedRoleDefinition;
using Microsoft.Graph.Users;
using Microsoft.Kiota.Abstractions;

namespace welvanix.technologies.m365.interfaces
{
    /// <summary>
    /// One tenant's directory as the connectors read and change it: through Graph, or from in-memory data.
    /// </summary>
    public interface IMicrosoftGraph : IDisposable
    {
        string AppId { get; }
        string GetTenantName();
        string GetTenantId();

        void SelfElevateToRequiredApiPermissions();
        void RemoveUnrequiredApiPermissions();

        /// <summary>
        /// Returns the shared base type, so callers check the concrete kind of each object they get
        /// back.
        /// </summary>
        DirectoryObject? GetDirectoryObject(string id);
        void DeleteDirectoryObject(string id);

        User[]? GetUsers();
        /// <summary>
        /// Lets callers shape the users request through Kiota query parameters, for example
        /// selecting properties or filtering.
        /// </summary>
        User[]? GetUsers(Action<RequestConfiguration<UsersRequestBuilder.UsersRequestBuilderGetQueryParameters>>? requestConfiguration);
        User? GetUser(string id);
        DirectoryObject[]? GetUserOwnedDevices(string userId);
        DirectoryObject[]? GetUserRegisteredDevices(string userId);
        /// <summary>
        /// Unlike the reads, creation returns a non-nullable result.
        /// </summary>
        User CreateUser(User user);
        void UpdateUser(string id, User updateUser);

        Group[]? GetGroups();
        Group? GetGroup(string id);
        /// <summary>
        /// Members, owners and role members all come back as the DirectoryObject base type, to be
        /// checked item by item.
        /// </summary>
        DirectoryObject[]? GetGroupMembers(string groupId);
        DirectoryObject[]? GetGroupOwners(string groupId);
        Group CreateGroup(Group group);
        void UpdateGroup(string id, Group updateGroup);
        /// <summary>
        /// Adding or removing needs only the ids of the group and of the member or owner.
        /// </summary>
        void AddGroupMember(string groupId, string memberId);
        void RemoveGroupMember(string groupId, string memberId);
        void AddGroupOwner(string groupId, string ownerId);
        void RemoveGroupOwner(string groupId, string ownerId);

        DirectoryRole[]? GetDirectoryRoles();
        DirectoryRole? GetDirectoryRole(string id);
        DirectoryObject[]? GetDirectoryRoleMembers(string directoryRoleId);
        UnifiedRoleAssignment[]? GetRoleAssignments();
        /// <summary>
        /// UnifiedRoleDefinition is bound to the Beta model by the alias above, because both Graph
        /// model namespaces are imported.
        /// </summary>
        UnifiedRoleDefinition[]? GetRoleDefinitions();
        void UpdateRole(string id, DirectoryRole updateRole);
        void AddRoleMember(string directoryRoleId, string memberId);
        void RemoveRoleMember(string directoryRoleId, string memberId);

        string? GetServicePrincipalIdOfSelf();
        ServicePrincipal[]? GetServicePrincipals();
        ServicePrincipal? GetServicePrincipal(string id);
        DirectoryObject[]? GetServicePrincipalOwners(string enterpriseApplicationId);
        ServicePrincipalSignInActivity[]? GetServicePrincipalSignInActivities();
        void UpdateServicePrincipal(string id, ServicePrincipal updateServicePrincipal);

        Device[]? GetDevices();
        Device? GetDevice(string id);
        DirectoryObject[]? GetDeviceRegisteredOwners(string deviceId);
        void UpdateDevice(string id, Device updateDevice);

        Application[]? GetApplications();
        Application? GetApplication(string id);
        string? GetApplicationIdOfSelf();
        DirectoryObject[]? GetApplicationOwners(string applicationId);
        DirectoryObject? GetApplicationCreatedOnBehalfOf(string applicationId);
        void UpdateApplication(string id, Application updateApplication);

        OrgContact[]? GetOrgContacts();
        OrgContact? GetOrgContact(string id);
        void UpdateOrgContact(string id, OrgContact updateOrgContact);

        SubscribedSku[]? GetSubscribedSkus();
        SubscribedSku? GetSubscribedSku(string id);
        void UpdateSubscribedSku(string id, SubscribedSku updateSubscribedSku);
        CompanySubscription[]? GetCompanySubscriptions();
        ServicePlanInfo[]? GetServicePlans();
        Organization[]? GetOrganizations();

        Team[]? GetTeams();
        Team? GetTeam(string id);
        Channel[]? GetTeamChannels(string teamId);
    }
}
