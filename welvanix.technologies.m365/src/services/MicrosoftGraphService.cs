/*
 * Wraps one tenant's Microsoft Graph directory in blocking calls. Graph requests go through one
 * GraphServiceClient and are awaited by run, and collection reads go through all (v1.0 paging) or
 * beta (raw beta-endpoint paging), both of which return complete arrays. The permission attributes
 * on the public methods are also data: permissionAttributes reads them by reflection and
 * GetRequiredAppRoleIds turns them into app role ids. The self-elevation and cleanup methods
 * compare those ids with the app's current Graph role assignments, then add or delete assignments
 * to match. The ForInMemoryData methods load a full list, then fetch each object's related objects
 * one object at a time.
 */
using System.Reflection;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Beta.Models;
using UnifiedRoleDefinition = Microsoft.Graph.Beta.Models.UnifiedRoleDefinition;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using welvanix.technologies.m365.attributes.apiPermissionAttributes;
using welvanix.technologies.m365.comparer;
using welvanix.technologies.m365.constants;
using welvanix.technologies.m365.interfaces;

namespace welvanix.technologies.m365.services;

/// <summary>
/// One tenant's directory through Microsoft Graph, signed in as an app with a client secret. Each
/// method carries the Graph application permissions it needs; the app can grant itself these.
/// </summary>
public sealed class MicrosoftGraphService : IMicrosoftGraph
{
    private const string GraphUri = "https://graph.microsoft.com/v1.0/directoryObjects/";

    /// <summary>
    /// Graph returns only a few user properties unless they are selected.
    /// </summary>
    private static readonly string[] UserProperties =
    {
        "id", "accountEnabled", "displayName", "givenName", "surname", "userPrincipalName", "userType", "identities", "createdDateTime",
        "creationType", "lastPasswordChangeDateTime", "externalUserState", "passwordPolicies", "preferredLanguage", "authorizationInfo",
        "jobTitle", "companyName", "department", "employeeId", "employeeType", "employeeHireDate", "employeeOrgData", "officeLocation",
        "mail", "mailNickname", "streetAddress", "city", "state", "country", "businessPhones", "mobilePhone", "otherMails", "proxyAddresses",
        "faxNumber", "imAddresses", "ageGroup", "legalAgeGroupClassification", "consentProvidedForMinor", "usageLocation",
        "preferredDataLocation", "onPremisesSecurityIdentifier", "onPremisesSyncEnabled", "onPremisesLastSyncDateTime",
        "onPremisesImmutableId", "onPremisesDistinguishedName", "onPremisesUserPrincipalName", "assignedPlans", "assignedLicenses",
        "provisionedPlans", "licenseAssignmentStates"
    };

    /// <summary>
    /// Shared by every call in this class and disposed in Dispose, so the service must not be used
    /// after Dispose.
    /// </summary>
    private readonly GraphServiceClient client;
    /// <summary>
    /// The tenant exactly as passed in, used to sign in, as GetTenantName's fallback, and in the
    /// error raised when the app has no service principal here.
    /// </summary>
    private readonly string tenant;

    public MicrosoftGraphService(string tenant, string appId, string clientSecret)
    {
        this.tenant = tenant;
        AppId = appId;
        // The .default scope asks for the application permissions already granted to the app, so
        // roles added by SelfElevateToRequiredApiPermissions only appear in tokens issued after
        // the assignment.
        client = new GraphServiceClient(new ClientSecretCredential(tenant, appId, clientSecret), new[] { "https://graph.microsoft.com/.default" });
    }

    public string AppId { get; }

    /// <summary>
    /// The tenant's initial domain (name.onmicrosoft.com), else the name signed in with.
    /// </summary>
    [OrganizationsPermission(false)]
    public string GetTenantName()
        => GetOrganizations()?.FirstOrDefault()?.VerifiedDomains?.FirstOrDefault(domain => domain.IsInitial == true)?.Name ?? tenant;

    /// <summary>
    /// Id of the first organization Graph lists, or null when the list is empty.
    /// </summary>
    [OrganizationsPermission(false)]
    public string GetTenantId()
        => GetOrganizations()?.FirstOrDefault()?.Id;

    #region Permissions
    /// <summary>
    /// The Graph app roles the methods of this class need: their read roles only, or each with the
    /// role it needs to change objects.
    /// </summary>
    public static string[] GetRequiredAppRoleIds(bool readOnly)
        => permissionAttributes()
            .Select(permission => readOnly ? permission.ReadPermissionId : permission.NeedsModifyPermission ? permission.ModifyPermissionId : permission.ReadPermissionId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToArray();

    /// <summary>
    /// Names of the given Graph app roles; an id no method uses stays as it is.
    /// </summary>
    public static string[] GetAppRoleNamesFromAppRoleIds(IEnumerable<string> appRoleIds)
    {
        // Each attribute gives a read pair and a modify pair, and pairs with no id are dropped.
        // When several attributes share an id, the first name found wins, so the map holds one
        // name per role id.
        var names = permissionAttributes()
            .SelectMany(permission => new[] { (permission.ReadPermissionId, permission.ReadPermissionName), (permission.ModifyPermissionId, permission.ModifyPermissionName) })
            .Where(role => !string.IsNullOrEmpty(role.Item1))
            .GroupBy(role => role.Item1)
            .ToDictionary(group => group.Key, group => group.First().Item2);
        // Input order and duplicates are kept: a known id maps to its name, while an id of a role
        // granted outside this class comes back unchanged.
        return appRoleIds.Select(id => names.TryGetValue(id, out var name) ? name : id).ToArray();
    }

    /// <summary>
    /// Posts one assignment per role of GetRequiredAppRoleIds(false) that this app does not yet
    /// hold on Graph. The posts run one after another, so a failure stops the loop with the earlier
    /// roles already granted. Guid.Parse throws on an attribute id that is not a Guid.
    /// </summary>
    [AppRoleAssignmentsPermission(true)]
    public void SelfElevateToRequiredApiPermissions()
    {
        var (selfId, graphId, assigned) = getGraphAppRoleAssignments();
        // Ids are compared as strings against AppRoleId in Guid.ToString form, so attribute ids
        // must use that lowercase hyphenated form to be seen as assigned; a second run then posts
        // nothing.
        foreach (var appRoleId in GetRequiredAppRoleIds(false).Where(id => assigned.All(assignment => assignment.AppRoleId?.ToString() != id)))
            run(() => client.ServicePrincipals[selfId].AppRoleAssignments.PostAsync(new AppRoleAssignment
            {
                PrincipalId = Guid.Parse(selfId),
                ResourceId = Guid.Parse(graphId),
                AppRoleId = Guid.Parse(appRoleId)
            }));
    }

    /// <summary>
    /// Deletes this app's Graph role assignments whose role id is not in
    /// GetRequiredAppRoleIds(false). Assignments to other resource apps stay, because
    /// getGraphAppRoleAssignments keeps only Graph ones.
    /// </summary>
    [AppRoleAssignmentsPermission(true)]
    public void RemoveUnrequiredApiPermissions()
    {
        var (selfId, _, assigned) = getGraphAppRoleAssignments();
        var required = GetRequiredAppRoleIds(false);
        // An assignment with no role id gives a null string, which the required list never
        // contains, so it is deleted. A read role used only by methods that ask for a modify role
        // is also outside the list.
        foreach (var assignment in assigned.Where(assignment => !required.Contains(assignment.AppRoleId?.ToString())))
            run(() => client.ServicePrincipals[selfId].AppRoleAssignments[assignment.Id].DeleteAsync());
    }
    #endregion

    #region General lookup
    /// <summary>
    /// Returns any kind of directory object by id. It carries no permission attribute, so it adds
    /// no role to GetRequiredAppRoleIds.
    /// </summary>
    public DirectoryObject? GetDirectoryObject(string id) => run(() => client.DirectoryObjects[id].GetAsync());

    /// <summary>
    /// Like GetDirectoryObject, this adds no role to the required set.
    /// </summary>
    public void DeleteDirectoryObject(string id) => run(() => client.DirectoryObjects[id].DeleteAsync());
    #endregion

    #region Users
    /// <summary>
    /// Reads every page of users with the UserProperties selection.
    /// </summary>
    [UsersPermission(false)]
    public User[]? GetUsers() => GetUsers(configuration => configuration.QueryParameters.Select = UserProperties);

    /// <summary>
    /// The caller's configuration replaces the selection entirely, and with null Graph applies its
    /// default property set.
    /// </summary>
    [UsersPermission(false)]
    [AuditLogPermission(false)]
    public User[]? GetUsers(Action<RequestConfiguration<UsersRequestBuilder.UsersRequestBuilderGetQueryParameters>>? requestConfiguration)
        => all<User, UserCollectionResponse>(() => client.Users.GetAsync(requestConfiguration));

    /// <summary>
    /// Uses the same property selection as GetUsers, for a single user.
    /// </summary>
    [UsersPermission(false)]
    public User? GetUser(string id) => run(() => client.Users[id].GetAsync(configuration => configuration.QueryParameters.Select = UserProperties));

    [DevicesPermission(false)]
    public DirectoryObject[]? GetUserOwnedDevices(string userId)
        => all<DirectoryObject, DirectoryObjectCollectionResponse>(() => client.Users[userId].OwnedDevices.GetAsync());

    [DevicesPermission(false)]
    public DirectoryObject[]? GetUserRegisteredDevices(string userId)
        => all<DirectoryObject, DirectoryObjectCollectionResponse>(() => client.Users[userId].RegisteredDevices.GetAsync());

    /// <summary>
    /// Returns the user as Graph sends it back, including its new id.
    /// </summary>
    [UsersPermission(true)]
    public User CreateUser(User user) => run(() => client.Users.PostAsync(user));

    /// <summary>
    /// PATCH changes only the properties that are set on updateUser.
    /// </summary>
    [UsersPermission(true)]
    public void UpdateUser(string id, User updateUser) => run(() => client.Users[id].PatchAsync(updateUser));

    /// <summary>
    /// Makes two paged requests per user, one after another, so time grows with the user count; the
    /// devices are stored on the returned User objects.
    /// </summary>
    public User[] GetUsersForInMemoryData()
        => GetUsers().Select(user =>
        {
            user.OwnedDevices = GetUserOwnedDevices(user.Id).ToList();
            user.RegisteredDevices = GetUserRegisteredDevices(user.Id).ToList();
            return user;
        }).ToArray();
    #endregion

    #region Groups
    [GroupsPermission(false)]
    public Group[]? GetGroups() => all<Group, GroupCollectionResponse>(() => client.Groups.GetAsync());

    [GroupsPermission(false)]
    public Group? GetGroup(string id) => run(() => client.Groups[id].GetAsync());

    [GroupsPermission(false)]
    public DirectoryObject[]? GetGroupMembers(string groupId)
        => all<DirectoryObject, DirectoryObjectCollectionResponse>(() => client.Groups[groupId].Members.GetAsync());

    [GroupsPermission(false)]
    public DirectoryObject[]? GetGroupOwners(string groupId)
        => all<DirectoryObject, DirectoryObjectCollectionResponse>(() => client.Groups[groupId].Owners.GetAsync());

    [GroupsPermission(true)]
    public Group CreateGroup(Group group) => run(() => client.Groups.PostAsync(group));

    [GroupsPermission(true)]
    public void UpdateGroup(string id, Group updateGroup) => run(() => client.Groups[id].PatchAsync(updateGroup));

    /// <summary>
    /// Adds by reference: the POST to members/$ref carries the member's full directoryObjects URL
    /// built from GraphUri, not the bare id.
    /// </summary>
    [GroupsPermission(true)]
    public void AddGroupMember(string groupId, string memberId)
        => run(() => client.Groups[groupId].Members.Ref.PostAsync(new ReferenceCreate { OdataId = GraphUri + memberId }));

    /// <summary>
    /// Deletes only the membership reference, not the member object.
    /// </summary>
    [GroupsPermission(true)]
    public void RemoveGroupMember(string groupId, string memberId) => run(() => client.Groups[groupId].Members[memberId].Ref.DeleteAsync());

    [GroupsPermission(true)]
    public void AddGroupOwner(string groupId, string ownerId)
        => run(() => client.Groups[groupId].Owners.Ref.PostAsync(new ReferenceCreate { OdataId = GraphUri + ownerId }));

    [GroupsPermission(true)]
    public void RemoveGroupOwner(string groupId, string ownerId) => run(() => client.Groups[groupId].Owners[ownerId].Ref.DeleteAsync());

    /// <summary>
    /// Makes one members request and one owners request per group, in sequence.
    /// </summary>
    public Group[] GetGroupsForInMemoryData()
        => GetGroups().Select(group =>
        {
            group.Members = GetGroupMembers(group.Id).ToList();
            group.Owners = GetGroupOwners(group.Id).ToList();
            return group;
        }).ToArray();
    #endregion

    #region DirectoryRoles
    [RoleManagementPermission(false)]
    public DirectoryRole[]? GetDirectoryRoles() => all<DirectoryRole, DirectoryRoleCollectionResponse>(() => client.DirectoryRoles.GetAsync());

    [RoleManagementPermission(false)]
    public DirectoryRole? GetDirectoryRole(string id) => run(() => client.DirectoryRoles[id].GetAsync());

    [RoleManagementPermission(false)]
    public DirectoryObject[]? GetDirectoryRoleMembers(string directoryRoleId)
        => all<DirectoryObject, DirectoryObjectCollectionResponse>(() => client.DirectoryRoles[directoryRoleId].Members.GetAsync());

    [RoleManagementPermission(false)]
    public UnifiedRoleAssignment[]? GetRoleAssignments()
        => all<UnifiedRoleAssignment, UnifiedRoleAssignmentCollectionResponse>(() => client.RoleManagement.Directory.RoleAssignments.GetAsync());

    /// <summary>
    /// The alias at the top makes UnifiedRoleDefinition the beta model here, matching what the beta
    /// endpoint returns.
    /// </summary>
    [RoleManagementPermission(false)]
    public UnifiedRoleDefinition[]? GetRoleDefinitions()
        => beta("roleManagement/directory/roleDefinitions", UnifiedRoleDefinition.CreateFromDiscriminatorValue);

    [RoleManagementPermission(true)]
    public void UpdateRole(string id, DirectoryRole updateRole) => run(() => client.DirectoryRoles[id].PatchAsync(updateRole));

    /// <summary>
    /// Uses the same reference body as AddGroupMember, pointing at the member's directoryObjects
    /// URL.
    /// </summary>
    [RoleManagementPermission(true)]
    public void AddRoleMember(string directoryRoleId, string memberId)
        => run(() => client.DirectoryRoles[directoryRoleId].Members.Ref.PostAsync(new ReferenceCreate { OdataId = GraphUri + memberId }));

    [RoleManagementPermission(true)]
    public void RemoveRoleMember(string directoryRoleId, string memberId) => run(() => client.DirectoryRoles[directoryRoleId].Members[memberId].Ref.DeleteAsync());

    public DirectoryRole[] GetDirectoryRolesForInMemoryData()
        => GetDirectoryRoles().Select(role =>
        {
            role.Members = GetDirectoryRoleMembers(role.Id).ToList();
            return role;
        }).ToArray();
    #endregion

    #region ServicePrincipals
    /// <summary>
    /// Filters service principals by appId, which Graph keeps unique per tenant, so the first match
    /// is the app's own. Returns null when the app has no service principal in this tenant.
    /// </summary>
    [ApplicationsPermission(false)]
    public string? GetServicePrincipalIdOfSelf()
        => all<ServicePrincipal, ServicePrincipalCollectionResponse>(() => client.ServicePrincipals.GetAsync(configuration => configuration.QueryParameters.Filter = $"appId eq '{AppId}'")).FirstOrDefault()?.Id;

    [ApplicationsPermission(false)]
    public ServicePrincipal[]? GetServicePrincipals() => all<ServicePrincipal, ServicePrincipalCollectionResponse>(() => client.ServicePrincipals.GetAsync());

    [ApplicationsPermission(false)]
    public ServicePrincipal? GetServicePrincipal(string id) => run(() => client.ServicePrincipals[id].GetAsync());

    [ApplicationsPermission(false)]
    public DirectoryObject[]? GetServicePrincipalOwners(string enterpriseApplicationId)
        => all<DirectoryObject, DirectoryObjectCollectionResponse>(() => client.ServicePrincipals[enterpriseApplicationId].Owners.GetAsync());

    /// <summary>
    /// Read through beta and parsed as the beta model, following every nextLink.
    /// </summary>
    [AuditLogPermission(false)]
    public ServicePrincipalSignInActivity[]? GetServicePrincipalSignInActivities()
        => beta("reports/servicePrincipalSignInActivities", ServicePrincipalSignInActivity.CreateFromDiscriminatorValue);

    [ApplicationsPermission(true)]
    public void UpdateServicePrincipal(string id, ServicePrincipal updateServicePrincipal) => run(() => client.ServicePrincipals[id].PatchAsync(updateServicePrincipal));

    public ServicePrincipal[] GetServicePrincipalsForInMemoryData()
        => GetServicePrincipals().Select(servicePrincipal =>
        {
            servicePrincipal.Owners = GetServicePrincipalOwners(servicePrincipal.Id).ToList();
            return servicePrincipal;
        }).ToArray();
    #endregion

    #region Devices
    [DevicesPermission(false)]
    public Device[]? GetDevices() => all<Device, DeviceCollectionResponse>(() => client.Devices.GetAsync());

    [DevicesPermission(false)]
    public Device? GetDevice(string id) => run(() => client.Devices[id].GetAsync());

    [DevicesPermission(false)]
    public DirectoryObject[]? GetDeviceRegisteredOwners(string deviceId)
        => all<DirectoryObject, DirectoryObjectCollectionResponse>(() => client.Devices[deviceId].RegisteredOwners.GetAsync());

    [DevicesPermission(true)]
    public void UpdateDevice(string id, Device updateDevice) => run(() => client.Devices[id].PatchAsync(updateDevice));

    public Device[] GetDevicesForInMemoryData()
        => GetDevices().Select(device =>
        {
            device.RegisteredOwners = GetDeviceRegisteredOwners(device.Id).ToList();
            return device;
        }).ToArray();
    #endregion

    #region Applications
    [ApplicationsPermission(false)]
    public Application[]? GetApplications() => all<Application, ApplicationCollectionResponse>(() => client.Applications.GetAsync());

    [ApplicationsPermission(false)]
    public Application? GetApplication(string id) => run(() => client.Applications[id].GetAsync());

    /// <summary>
    /// Object id of this app's registration, which differs from AppId. Returns null when no
    /// application in this tenant matches the appId filter.
    /// </summary>
    [ApplicationsPermission(false)]
    public string? GetApplicationIdOfSelf()
        => all<Application, ApplicationCollectionResponse>(() => client.Applications.GetAsync(configuration => configuration.QueryParameters.Filter = $"appId eq '{AppId}'")).FirstOrDefault()?.Id;

    [ApplicationsPermission(false)]
    public DirectoryObject[]? GetApplicationOwners(string applicationId)
        => all<DirectoryObject, DirectoryObjectCollectionResponse>(() => client.Applications[applicationId].Owners.GetAsync());

    /// <summary>
    /// Returns a single object, not a collection, so it goes through run rather than all.
    /// </summary>
    [ApplicationsPermission(false)]
    public DirectoryObject? GetApplicationCreatedOnBehalfOf(string applicationId) => run(() => client.Applications[applicationId].CreatedOnBehalfOf.GetAsync());

    [ApplicationsPermission(true)]
    public void UpdateApplication(string id, Application updateApplication) => run(() => client.Applications[id].PatchAsync(updateApplication));

    /// <summary>
    /// Makes two requests per application, in sequence: one paged owners request and one single
    /// read.
    /// </summary>
    public Application[] GetApplicationsForInMemoryData()
        => GetApplications().Select(application =>
        {
            application.Owners = GetApplicationOwners(application.Id).ToList();
            application.CreatedOnBehalfOf = GetApplicationCreatedOnBehalfOf(application.Id);
            return application;
        }).ToArray();
    #endregion

    #region OrgContacts
    [OrgContactsPermission(false)]
    public OrgContact[]? GetOrgContacts() => all<OrgContact, OrgContactCollectionResponse>(() => client.Contacts.GetAsync());

    [OrgContactsPermission(false)]
    public OrgContact? GetOrgContact(string id) => run(() => client.Contacts[id].GetAsync());

    [OrgContactsPermission(false)]
    public void UpdateOrgContact(string id, OrgContact updateOrgContact) => run(() => client.Contacts[id].PatchAsync(updateOrgContact));

    /// <summary>
    /// Returns the plain list; no related objects are loaded.
    /// </summary>
    public OrgContact[] GetOrgContactsForInMemoryData() => GetOrgContacts();
    #endregion

    #region SubscribedSkus, subscriptions, organizations
    [OrganizationsPermission(false)]
    public SubscribedSku[]? GetSubscribedSkus() => all<SubscribedSku, SubscribedSkuCollectionResponse>(() => client.SubscribedSkus.GetAsync());

    [OrganizationsPermission(false)]
    public SubscribedSku? GetSubscribedSku(string id) => run(() => client.SubscribedSkus[id].GetAsync());

    [OrganizationsPermission(true)]
    public void UpdateSubscribedSku(string id, SubscribedSku updateSubscribedSku) => run(() => client.SubscribedSkus[id].PatchAsync(updateSubscribedSku));

    public SubscribedSku[] GetSubscribedSkusForInMemoryData() => GetSubscribedSkus();

    [OrganizationsPermission(false)]
    public CompanySubscription[]? GetCompanySubscriptions()
        => all<CompanySubscription, CompanySubscriptionCollectionResponse>(() => client.Directory.Subscriptions.GetAsync());

    /// <summary>
    /// Collects the service plans of all subscribed SKUs, skipping SKUs with a null plan list, and
    /// drops duplicates as ServicePlanComparer judges them. For example, two SKUs with three plans
    /// each, one of them shared, give five plans if the comparer matches the shared pair.
    /// </summary>
    [OrganizationsPermission(false)]
    public ServicePlanInfo[]? GetServicePlans()
        => GetSubscribedSkus().SelectMany(sku => sku.ServicePlans ?? []).Distinct(new ServicePlanComparer()).ToArray();

    /// <summary>
    /// Feeds GetTenantName and GetTenantId, both of which use only the first organization.
    /// </summary>
    [OrganizationsPermission(false)]
    public Organization[]? GetOrganizations() => all<Organization, OrganizationCollectionResponse>(() => client.Organization.GetAsync());
    #endregion

    #region Teams
    [TeamSettingsPermission(false)]
    public Team[]? GetTeams() => all<Team, TeamCollectionResponse>(() => client.Teams.GetAsync());

    [TeamSettingsPermission(false)]
    public Team? GetTeam(string id) => run(() => client.Teams[id].GetAsync());

    [ChannelSettingsPermission(false)]
    public Channel[]? GetTeamChannels(string teamId) => all<Channel, ChannelCollectionResponse>(() => client.Teams[teamId].Channels.GetAsync());
    #endregion

    /// <summary>
    /// Releases the shared client; every method in this class depends on it.
    /// </summary>
    public void Dispose() => client.Dispose();

    #region Internal methods
    /// <summary>
    /// Scans only public methods (the GetMethods default), static ones included, and picks up
    /// attributes of any type derived from GraphApiPermissionAttribute. A public method without
    /// one, or any private method, adds no role.
    /// </summary>
    private static IEnumerable<GraphApiPermissionAttribute> permissionAttributes()
        => typeof(MicrosoftGraphService).GetMethods().SelectMany(method => method.GetCustomAttributes<GraphApiPermissionAttribute>());

    /// <summary>
    /// Returns this app's service principal id, Graph's service principal id, and only those of
    /// this app's assignments whose resource is Graph.
    /// </summary>
    private (string selfId, string graphId, AppRoleAssignment[] assigned) getGraphAppRoleAssignments()
    {
        var selfId = GetServicePrincipalIdOfSelf() ?? throw new Exception($"No service principal of app '{AppId}' in tenant '{tenant}'");
        // First throws when no service principal carries the Graph app id.
        var graphId = all<ServicePrincipal, ServicePrincipalCollectionResponse>(() => client.ServicePrincipals.GetAsync(configuration => configuration.QueryParameters.Filter = $"appId eq '{M365AppIds.GraphApi}'")).First().Id;
        // Resource ids are compared as strings, the Guid in ToString form against the id string
        // Graph returned.
        var assigned = all<AppRoleAssignment, AppRoleAssignmentCollectionResponse>(() => client.ServicePrincipals[selfId].AppRoleAssignments.GetAsync())
            .Where(assignment => assignment.ResourceId?.ToString() == graphId).ToArray();
        return (selfId, graphId, assigned);
    }

    /// <summary>
    /// Reads every page of a collection that only the beta endpoint has (in full), through the same client.
    /// </summary>
    private T[] beta<T>(string path, ParsableFactory<T> factory) where T : IParsable
    {
        var result = new List<T>();
        // A nextLink is an absolute URL, so it replaces uri as it is; the loop ends on the first
        // page without one.
        for (var uri = "https://graph.microsoft.com/beta/" + path; uri != null;)
        {
            // The URI is set whole rather than through a URL template, so path must already be
            // relative to the beta root.
            var request = new RequestInformation { HttpMethod = Method.GET, URI = new Uri(uri) };
            // The raw body is read as a stream and disposed at the end of each iteration.
            using var stream = run(() => client.RequestAdapter.SendPrimitiveAsync<Stream>(request));
            // Parses the body as JSON with the default parse-node registry.
            var page = run(() => ParseNodeFactoryRegistry.DefaultInstance.GetRootParseNodeAsync("application/json", stream));
            // A page without a value array adds nothing but does not stop paging.
            result.AddRange(page.GetChildNode("value")?.GetCollectionOfObjectValues(factory) ?? []);
            uri = page.GetChildNode("@odata.nextLink")?.GetStringValue();
        }

        return result.ToArray();
    }

    /// <summary>
    /// Reads every page of a collection.
    /// </summary>
    private T[] all<T, TResponse>(Func<Task<TResponse?>> get) where TResponse : BaseCollectionPaginationCountResponse, new()
    {
        var items = new List<T>();
        // The caller's delegate fetches the first page, so its filter or selection applies;
        // PageIterator then follows the nextLinks through the same client.
        var response = run(get);
        // A null first response yields an empty array, so callers always get an array back.
        if (response != null)
            run(() => PageIterator<T, TResponse>.CreatePageIterator(client, response, item =>
            {
                items.Add(item);
                // Returning true tells the iterator to keep going through every item and page.
                return true;
            }).IterateAsync());
        return items.ToArray();
    }

    /// <summary>
    /// Runs the async call on the thread pool and blocks until it finishes. Task.Run keeps the
    /// continuations off the caller's synchronization context, and GetResult rethrows the call's
    /// own exception rather than an AggregateException.
    /// </summary>
    private static T run<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    /// <summary>
    /// Same as the generic overload, for calls that return no result.
    /// </summary>
    private static void run(Func<Task> call) => Task.Run(call).GetAwaiter().GetResult();
    #endregion
}
