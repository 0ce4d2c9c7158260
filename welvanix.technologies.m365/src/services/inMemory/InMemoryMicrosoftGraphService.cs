/*
 * Emulates the Microsoft Graph surface against an InMemoryGraphData object. Reads return arrays
 * built from the data's id-keyed collections. Creates and updates write into those same
 * collections, and membership changes edit the member and owner lists held on the stored objects.
 * Permission calls do nothing, and every update goes through one helper that copies backing-store
 * values onto the stored entity in place. The data object is held by reference, so every service
 * built over the same instance sees the same state, and Dispose disposes that shared data.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core;
using welvanix.technologies.m365.comparer;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.services.entraId;
using Microsoft.Graph.Models;
using Microsoft.Graph.Beta.Models;
using UnifiedRoleDefinition = Microsoft.Graph.Beta.Models.UnifiedRoleDefinition;
using Microsoft.Graph.Users;
using Microsoft.Kiota.Abstractions;
using System;
using System.Collections;
using System.Linq;

namespace welvanix.technologies.m365.services.inMemory;

public sealed class InMemoryMicrosoftGraphService : IMicrosoftGraph
{
    /// <summary>
    /// The property is settable, so replacing it points every later call at another data set
    /// without rebuilding the service.
    /// </summary>
    public InMemoryGraphData Data { get; set; }

	public InMemoryMicrosoftGraphService(InMemoryGraphData data)
	{
		Data = data;
	}

	public void SelfElevateToRequiredApiPermissions()
    {
        // When running against the in-memory data, no permissions are necessary
    }

    public void RemoveUnrequiredApiPermissions()
    {
        // When running against the in-memory data, no permissions are necessary
    }

    #region General lookup
    /// <summary>
    /// Walks AllDictionaries in order and returns from the first dictionary holding the key. If
    /// that stored value is not a DirectoryObject, the as cast yields null, and later dictionaries
    /// with the same key are not checked.
    /// </summary>
    public DirectoryObject? GetDirectoryObject(string id)
    {
        foreach (IDictionary entry in Data.AllDictionaries)
        {
            if (entry.Contains(id))
            {
                var obj = entry[id] as DirectoryObject;
                return obj;
            }
        }
        return null;
    }
    /// <summary>
    /// Unlike the lookup, this does not stop at the first hit: the id is removed from every
    /// dictionary that contains it, and nothing happens when none does.
    /// </summary>
    public void DeleteDirectoryObject(string id)
    {
        foreach (IDictionary entry in Data.AllDictionaries)
        {
            if (entry.Contains(id))
            {
                entry.Remove(id);
            }
        }
    }
    #endregion

    public string AppId
        => Data.AppId;

	public string GetTenantName()
		=> Data.TenantName;

	public string GetTenantId()
		=> Data.TenantId;

    #region Users
    public User[]? GetUsers()
	{
		return Data.Users.Values.ToArray();
	}

    /// <summary>
    /// Only three filter forms are recognized, checked in this order by case-insensitive prefix:
    /// userType, id and mail equality. Any other filter, or none, returns every user.
    /// </summary>
    public User[]? GetUsers(Action<RequestConfiguration<UsersRequestBuilder.UsersRequestBuilderGetQueryParameters>>? requestConfiguration)
	{
		var config = new RequestConfiguration<UsersRequestBuilder.UsersRequestBuilderGetQueryParameters>();

		// The caller's callback fills a fresh configuration object, and afterwards only
		// QueryParameters.Filter is read from it.
		requestConfiguration(config);
		if (config.QueryParameters.Filter != null)
		{
            if (config.QueryParameters.Filter.StartsWith("userType eq ", StringComparison.OrdinalIgnoreCase))
            {
                // The value is the text inside the first pair of single quotes: "userType eq
                // 'Guest'" splits into "userType eq ", "Guest" and "", giving "Guest". The
                // comparison with UserType is then case-sensitive.
                var filterValue = config.QueryParameters.Filter.Split('\'')[1].Trim();
                return Data.Users.Values.Where(user => user.UserType == filterValue).ToArray();
            }
            if (config.QueryParameters.Filter.StartsWith("id eq ", StringComparison.OrdinalIgnoreCase))
            {
                var filterValue = config.QueryParameters.Filter.Split('\'')[1].Trim();
                return Data.Users.Values.Where(user => user.Id == filterValue).ToArray();
            }
            if (config.QueryParameters.Filter.StartsWith("mail eq ", StringComparison.OrdinalIgnoreCase))
            {
                var filterValue = config.QueryParameters.Filter.Split('\'')[1].Trim();
                return Data.Users.Values.Where(user => user.Mail == filterValue).ToArray();
            }
        }

		return Data.Users.Values.ToArray();
	}
        
    public User? GetUser(string id)
        => Data.Users[id];
    /// <summary>
    /// The relation getters here and below go through the single-object lookup and return null when
    /// the stored object has no such list.
    /// </summary>
    public DirectoryObject[]? GetUserOwnedDevices(string userId)
        => GetUser(userId).OwnedDevices?.ToArray();
    public DirectoryObject[]? GetUserRegisteredDevices(string userId)
        => GetUser(userId).RegisteredDevices?.ToArray();

    /// <summary>
    /// The passed object itself is stored and returned, with any Id it carried replaced by a new
    /// GUID string.
    /// </summary>
    public User CreateUser(User user)
    {
        user.Id = Guid.NewGuid().ToString();
        Data.Users.Add(user.Id, user);
        return user;
    }

    /// <summary>
    /// Changes the stored user in place; see updateEntity for which values are copied.
    /// </summary>
    public void UpdateUser(string id, User updateUser)
        => updateEntity(Data.Users[id], updateUser);
    #endregion

    #region Groups
    public Group[]? GetGroups()
	{
		return Data.Groups.Values.ToArray();
	}

	public Group? GetGroup(string id)
        => Data.Groups[id];

    public DirectoryObject[]? GetGroupMembers(string groupId)
        => GetGroup(groupId).Members?.ToArray();

    public DirectoryObject[]? GetGroupOwners(string groupId)
        => GetGroup(groupId).Owners.ToArray();

    public Group CreateGroup(Group group)
    {
        group.Id = Guid.NewGuid().ToString();
        Data.Groups.Add(group.Id, group);
        return group;
    }

    public void UpdateGroup(string id, Group updateGroup)
        => updateEntity(Data.Groups[id], updateGroup);
        
    /// <summary>
    /// Stores a stub holding only the Id, not the object from Data, and adds it even when that id
    /// is already listed.
    /// </summary>
    public void AddGroupMember(string groupId, string memberId)
        => Data.Groups[groupId].Members.Add(new DirectoryObject { Id = memberId });
    /// <summary>
    /// First throws InvalidOperationException when no member has the id, and with duplicate entries
    /// only the first one found is removed.
    /// </summary>
    public void RemoveGroupMember(string groupId, string memberId)
    {
        var dirObj = Data.Groups[groupId].Members.First(dirObj => dirObj.Id == memberId);
        Data.Groups[groupId].Members.Remove(dirObj);
    }

    public void AddGroupOwner(string groupId, string ownerId)
        => Data.Groups[groupId].Owners.Add(new DirectoryObject { Id = ownerId });
    public void RemoveGroupOwner(string groupId, string ownerId)
    {
        var dirObj = Data.Groups[groupId].Owners.First(dirObj => dirObj.Id == ownerId);
        Data.Groups[groupId].Owners.Remove(dirObj);
    }
    #endregion

    #region DirectoryRoles
    public DirectoryRole[]? GetDirectoryRoles()
	{
		return Data.DirectoryRoles.Values.ToArray();
	}

	public DirectoryRole? GetDirectoryRole(string id)
        => Data.DirectoryRoles[id];
    public DirectoryObject[]? GetDirectoryRoleMembers(string directoryRoleId)
        => GetDirectoryRole(directoryRoleId).Members.ToArray();

    public UnifiedRoleAssignment[]? GetRoleAssignments() 
        => Data.RoleAssignments.Values.ToArray();

    public UnifiedRoleDefinition[]? GetRoleDefinitions()
        => Data.RoleDefinitions.Values.ToArray();

    public void UpdateRole(string id, DirectoryRole updateRole)
        => updateEntity(Data.DirectoryRoles[id], updateRole);

    public void AddRoleMember(string directoryRoleId, string memberId) 
        => Data.DirectoryRoles[directoryRoleId].Members.Add(new DirectoryObject() { Id = memberId});
    /// <summary>
    /// Same rule as group member removal: it throws when the id is absent and removes one matching
    /// entry.
    /// </summary>
    public void RemoveRoleMember(string directoryRoleId, string memberId)
    {
        var dirObj = Data.DirectoryRoles[directoryRoleId].Members.First(dirObj => dirObj.Id == memberId);
        Data.DirectoryRoles[directoryRoleId].Members.Remove(dirObj);
    }
    #endregion

    #region ServicePrincipals
    /// <summary>
    /// Picks the first service principal whose AppId equals Data.AppId and returns its object Id,
    /// or null when none matches.
    /// </summary>
    public string? GetServicePrincipalIdOfSelf()
        => Data.ServicePrincipals.Values.FirstOrDefault(sp => sp.AppId.Equals(Data.AppId))?.Id;

    public ServicePrincipal[]? GetServicePrincipals()
    {
        return Data.ServicePrincipals.Values.ToArray();
    }

    public ServicePrincipal? GetServicePrincipal(string id)
        => Data.ServicePrincipals[id];

    public DirectoryObject[]? GetServicePrincipalOwners(string enterpriseApplicationId)
        => GetServicePrincipal(enterpriseApplicationId).Owners?.ToArray();

    /// <summary>
    /// A null collection yields an empty array rather than null.
    /// </summary>
    public ServicePrincipalSignInActivity[]? GetServicePrincipalSignInActivities()
        => Data.ApplicationSignInActivities?.Values.ToArray() ?? [];

    public void UpdateServicePrincipal(string id, ServicePrincipal updateServicePrincipal)
        => updateEntity(Data.ServicePrincipals[id], updateServicePrincipal);
    #endregion

    #region Devices
    public Device[]? GetDevices()
    {
        return Data.Devices.Values.ToArray();
    }

    public Device? GetDevice(string id)
        => Data.Devices[id];

    public DirectoryObject[]? GetDeviceRegisteredOwners(string deviceId)
        => GetDevice(deviceId).RegisteredOwners?.ToArray();

    public void UpdateDevice(string id, Device updateDevice)
        => updateEntity(Data.Devices[id], updateDevice);
    #endregion

    #region Applications
    public Microsoft.Graph.Models.Application[]? GetApplications()
    {
        return Data.Applications.Values.ToArray();
    }

    public Microsoft.Graph.Models.Application? GetApplication(string id)
        => Data.Applications[id];

    /// <summary>
    /// Same match as GetServicePrincipalIdOfSelf, but over Applications, returning the
    /// application's object Id.
    /// </summary>
    public string? GetApplicationIdOfSelf()
		=> Data.Applications.Values.FirstOrDefault(app => app.AppId.Equals(Data.AppId))?.Id;

    public DirectoryObject[]? GetApplicationOwners(string applicationId)
        => GetApplication(applicationId).Owners?.ToArray();

    public DirectoryObject? GetApplicationCreatedOnBehalfOf(string applicationId)
        => GetApplication(applicationId).CreatedOnBehalfOf;

    public void UpdateApplication(string id, Microsoft.Graph.Models.Application updateApplication)
        => updateEntity(Data.Applications[id], updateApplication);
    #endregion

    #region OrgContacts
    public OrgContact[]? GetOrgContacts()
    {
        return Data.OrgContacts.Values.ToArray();
    }

    public OrgContact? GetOrgContact(string id)
        => Data.OrgContacts[id];

    public void UpdateOrgContact(string id, OrgContact updateOrgContact)
        => updateEntity(Data.OrgContacts[id], updateOrgContact);
    #endregion

    #region SubscribedSkus
    public Microsoft.Graph.Models.SubscribedSku[]? GetSubscribedSkus()
    {
        return Data.SubscribedSkus.Values.ToArray();
    }

    public Microsoft.Graph.Models.SubscribedSku? GetSubscribedSku(string id)
        => Data.SubscribedSkus[id];

    public void UpdateSubscribedSku(string id, Microsoft.Graph.Models.SubscribedSku updateSubscribedSku)
        => updateEntity(Data.SubscribedSkus[id], updateSubscribedSku);
    #endregion

    #region CompanySubscriptionss
    public Microsoft.Graph.Models.CompanySubscription[]? GetCompanySubscriptions() 
        => Data.CompanySubscriptions?.Values.ToArray() ?? [];
    #endregion

    #region ServicePlans
    /// <summary>
    /// Flattens the service plans of all subscribed SKUs and drops duplicates as
    /// ServicePlanComparer judges them. Distinct keeps the first occurrence in SKU enumeration
    /// order.
    /// </summary>
    public Microsoft.Graph.Models.ServicePlanInfo[]? GetServicePlans()
        => Data.SubscribedSkus.SelectMany(sku => sku.Value.ServicePlans).Distinct(new ServicePlanComparer()).ToArray();
    #endregion

    #region Organizations
    public Microsoft.Graph.Models.Organization[]? GetOrganizations()
    {
        return Data.Organizations.Values.ToArray();
    }
    #endregion

    #region Teams
    public Team[]? GetTeams()
        => Data.Teams?.Values.ToArray() ?? [];

    public Team? GetTeam(string id)
        => Data.Teams[id];

    /// <summary>
    /// A team with no channel list yields an empty array.
    /// </summary>
    public Channel[]? GetTeamChannels(string teamId)
        => GetTeam(teamId).Channels?.ToArray() ?? [];
    #endregion

    #region IDisposable
    /// <summary>
    /// Disposes the shared data, so any other service built over the same instance is affected as
    /// well.
    /// </summary>
    public void Dispose()
        => Data.Dispose();
    #endregion

    #region Internal methods
    private void updateEntity(Entity entity, Entity updateValues)
    {
        // ToArray snapshots the entries before any write, so the store is not being enumerated
        // while Set runs.
        foreach (var pair in updateValues.BackingStore.Enumerate().Where(pair => !pair.Key.Equals("additionalData") && !pair.Key.Equals("@odata.type")).ToArray())
        {
            entity.BackingStore.Set(pair.Key, pair.Value);
        }
    }
    #endregion
}
