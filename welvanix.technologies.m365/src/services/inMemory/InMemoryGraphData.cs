/*
 * Holds a snapshot of one tenant's Microsoft Graph directory data in id-keyed dictionaries. It is
 * filled either live from a MicrosoftGraphService or by deserializing JSON text or a file.
 * FromGraphService loads each collection through tryGet, which logs a failure and leaves that
 * collection at its default, and can then run AnonymizeData. AnonymizeData walks each entity's
 * backing store and keeps, clears, nulls or replaces each property, using two static name sets and
 * a replacement chosen by runtime type in GetAnonymizedProperty. FromText rebinds directory role
 * members to loaded entities through GetAllEntities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using welvanix.technologies.core.simulators;
using welvanix.core.framework.extensions;
using welvanix.technologies.m365.extensions;
using Microsoft.Graph.Models;
using Microsoft.Graph.Beta.Models;
using UnifiedRoleDefinition = Microsoft.Graph.Beta.Models.UnifiedRoleDefinition;
using Newtonsoft.Json;
using static welvanix.technologies.m365.extensions.ExceptionExtensions;

namespace welvanix.technologies.m365.services.inMemory;

public sealed class InMemoryGraphData : IDisposable
{
    public string TenantName { get; set; }
    public string TenantId { get; set; }
    public string AppId { get; set; }
    /// <summary>
    /// Each collection is keyed by object id, except ApplicationSignInActivities, which is keyed by
    /// AppId. Any collection can be null when its fetch failed or the JSON lacked it.
    /// </summary>
    public Dictionary<string, Organization> Organizations { get; set; }
    public Dictionary<string, User> Users { get; set; }
    public Dictionary<string, Group> Groups { get; set; }
    public Dictionary<string, Application> Applications { get; set; }
    public Dictionary<string, ServicePrincipal> ServicePrincipals { get; set; }
    public Dictionary<string, Device> Devices { get; set; }
    public Dictionary<string, OrgContact> OrgContacts { get; set; }
    public Dictionary<string, SubscribedSku> SubscribedSkus { get; set; }
    public Dictionary<string, CompanySubscription> CompanySubscriptions { get; set; }
    public Dictionary<string, Team> Teams { get; set; }
    public Dictionary<string, DirectoryRole> DirectoryRoles { get; set; }
    public Dictionary<string, UnifiedRoleAssignment> RoleAssignments { get; set; }
    public Dictionary<string, UnifiedRoleDefinition> RoleDefinitions { get; set; }
    public Dictionary<string, ServicePrincipalSignInActivity> ApplicationSignInActivities { get; set; }
    
    /// <summary>
    /// JsonIgnore keeps this computed list out of serialized output. Each read builds a new list
    /// holding the current dictionary references, cast to the non-generic IDictionary.
    /// </summary>
    [JsonIgnore]
    public List<IDictionary> AllDictionaries => new()
    {
        (IDictionary) Users, 
        (IDictionary) Groups, 
        (IDictionary) DirectoryRoles, 
        (IDictionary) Applications, 
        (IDictionary) Devices,
        (IDictionary) RoleAssignments,
        (IDictionary) RoleDefinitions,
        (IDictionary) Organizations,
        (IDictionary) RoleDefinitions,
        (IDictionary) RoleAssignments,
        (IDictionary) Teams
    };

    public void Dispose()
    {
    }

    public Dictionary<string, Entity> GetAllEntities()
    {
        // Aggregate without a seed starts from the Users copy and folds each later dictionary in
        // through Merge. A null entry leaves the running result unchanged; only Teams can produce
        // one, through its null-conditional call.
        return new List<Dictionary<string, Entity>>
            {
                Users.ToDictionary(entity => entity.Key, entity => (Entity) entity.Value),
                Groups.ToDictionary(entity => entity.Key, entity => (Entity) entity.Value),
                Applications.ToDictionary(entity => entity.Key, entity => (Entity) entity.Value),
                Devices.ToDictionary(entity => entity.Key, entity => (Entity) entity.Value),
                DirectoryRoles.ToDictionary(entity => entity.Key, entity => (Entity) entity.Value),
                ServicePrincipals.ToDictionary(entity => entity.Key, entity => (Entity) entity.Value),
                SubscribedSkus.ToDictionary(entity => entity.Key, entity => (Entity) entity.Value),
                OrgContacts.ToDictionary(entity => entity.Key, entity => (Entity) entity.Value),
                Teams?.ToDictionary(entity => entity.Key, entity => (Entity) entity.Value)
            }.Aggregate((entities, dictionary) => 
                dictionary == null ? entities : dictionary.Merge(entities));
    }

    /// <summary>
    /// Static, so every instance shares it and each FromGraphService call overwrites it.
    /// </summary>
    private static MicrosoftGraphService GraphService { get; set; }

    public static InMemoryGraphData FromGraphService(
        MicrosoftGraphService graphService,
        out string[] messages,
        bool anonymize = false
    )
    {
        // messages stays empty unless anonymization runs.
        messages = Array.Empty<string>();
        
        GraphService = graphService;

        // The initializer runs its assignments top to bottom, so ServicePrincipals is fetched
        // first. Each fetch goes through tryGet, so a failed Graph call leaves only that member at
        // its default and the rest still load. AppId is read directly, without that guard.
        var data = new InMemoryGraphData
        {
            ServicePrincipals = tryGet(() => GraphService.GetServicePrincipalsForInMemoryData()
                .Select(SetExtraProperties)
                .GetIdDictionary(), nameof(ServicePrincipals)),
            Users = tryGet(() => GraphService.GetUsersForInMemoryData()
                        .Select(SetExtraProperties)
                        .GetIdDictionary(), nameof(Users)),
            Groups = tryGet(() => GraphService.GetGroupsForInMemoryData()
                        .Select(SetExtraProperties)
                        .GetIdDictionary(), nameof(Groups)),
            Applications = tryGet(() => GraphService.GetApplicationsForInMemoryData()
                        .Select(SetExtraProperties)
                        .GetIdDictionary(), nameof(Applications)),
            Devices = tryGet(() => GraphService.GetDevicesForInMemoryData()
                        .Select(SetExtraProperties)
                        .GetIdDictionary(), nameof(Devices)),
            DirectoryRoles = tryGet(() => GraphService.GetDirectoryRolesForInMemoryData()
                        .Select(SetExtraProperties)
                        .GetIdDictionary(), nameof(DirectoryRoles)),
            OrgContacts = tryGet(() => GraphService.GetOrgContactsForInMemoryData().GetIdDictionary(),
                                                nameof(OrgContacts)),
            SubscribedSkus = tryGet(() => GraphService.GetSubscribedSkusForInMemoryData().GetIdDictionary(),
                                                nameof(SubscribedSkus)),
            CompanySubscriptions = tryGet(() => GraphService.GetCompanySubscriptions().GetIdDictionary(),
                                                nameof(CompanySubscriptions)),
            Organizations = tryGet(() => GraphService.GetOrganizations().GetIdDictionary(),
                                                nameof(Organizations)),
            RoleDefinitions = tryGet(() => GraphService.GetRoleDefinitions().GetIdDictionary(),
                                                nameof(RoleDefinitions)),
            RoleAssignments = tryGet(() => GraphService.GetRoleAssignments().GetIdDictionary(),
                                                nameof(RoleAssignments)),
            ApplicationSignInActivities = tryGet(() => GraphService.GetServicePrincipalSignInActivities()
                                                .ToDictionary(activity => activity.AppId, activity => activity),
                                                nameof(ApplicationSignInActivities)),
            Teams = tryGet(() => GraphService.GetTeams().GetIdDictionary(),
                                                nameof(Teams)),
            TenantName = tryGet(() => GraphService.GetTenantName(), nameof(TenantName)),
            TenantId = tryGet(() => GraphService.GetTenantId(), nameof(TenantId)),
            AppId = GraphService.AppId
        };

        // Anonymization runs in place, after every collection has been loaded.
        if (anonymize) AnonymizeData(data, out messages);

        return data;
    }

    public static InMemoryGraphData FromFile(string filePath)
    {
        return FromText(File.ReadAllText(filePath));
    }

    public static InMemoryGraphData FromText(string text)
    {
        // The whole JSON text becomes a single instance; role members come back as standalone
        // objects that are not yet tied to the loaded users and groups.
        var data = JsonConvert.DeserializeObject<InMemoryGraphData>(text);
        // A single id-to-entity lookup built from the loaded collections, used below to rebind
        // role members.
        var allEntities = data.GetAllEntities();
        
        foreach (var role in data.DirectoryRoles.Values)
        {
            // Each member is swapped for the loaded entity with the same id. An unknown id yields
            // null, which OfType drops, as it also drops found entries that are not
            // DirectoryObject, so a member list can get shorter.
            role.Members = role.Members
                .Select(directoryObject => allEntities.TryGetValue(directoryObject.Id, out var value) ? value : null)
                .OfType<DirectoryObject>().ToList();
        }
        
        return data;
    }

    /// <summary>
    /// Runs one fetch and turns any exception into a console message, so callers get default
    /// instead of a throw.
    /// </summary>
    private static T tryGet<T>(Func<T> getFunc, string funcName)
    {
        try
        {
            return getFunc();
        }
        catch (Exception exception)
        {
            // For an OData error, the service's own error message is logged instead of the
            // exception text.
            var message = exception.IsODataError(out var odataError) ? odataError.Error.Message : exception.Message;
            Console.WriteLine(@$"error while getting {funcName}: {message}");
        }

        // Reached only after a caught exception; for the dictionaries and strings requested here,
        // default is null.
        return default;
    }

    /// <summary>
    /// One simulator instance serves every anonymization call, and each call passes in its own
    /// Random as the source of variation.
    /// </summary>
    private static readonly ValueSimulator Simulator = new();

    /// <summary>
    /// Backing-store keys that keep their values during anonymization; ids and appId stay intact,
    /// so references between entities still resolve.
    /// </summary>
    private static readonly HashSet<string> AnonymizeSkipProperties = new()
    {
        "additionalData",
        "@odata.type",
        "id",
        "appId",
        "userType",
        "creationType",
        "externalUserState",
        "groupTypes",
        "visibility",
        "assignedLicenses",
        "assignedPlans",
        "provisionedPlans",
        "authorizationInfo",
        "deviceVersion",
        "parentalControlSettings",
        "requiredResourceAccess",
        "appRoles",
        "resourceSpecificApplicationPermissions"
    };

    /// <summary>
    /// Keys forced to null, checked before the skip set. Matching is case-sensitive, so
    /// "AdditionalData" and "additionalData" are separate keys.
    /// </summary>
    private static readonly HashSet<string> AnonymizeSetToNullProperties = new()
    {
        "alternativeSecurityIds",
        "onPremisesExtensionAttributes",
        "onPremisesProvisioningErrors",
        "signInActivity",
        "identities",
        "passwordProfile",
        "passwordCredentials",
        "keyCredentials",
        "info",
        "publicClient",
        "spa",
        "web",
        "addIns",
        "api",
        "addIns",
        "verifiedPublisher",
        "AdditionalData",
        "serviceProvisioningErrors",
        "servicePrincipalLockConfiguration"
    };

    
    /// <summary>
    /// These SetExtraProperties overloads each return their input unchanged and serve as the Select
    /// step for each fetched collection; overload resolution picks the one matching the element
    /// type.
    /// </summary>
    private static User SetExtraProperties(User user)
    {
        return user;
    }

    private static Device SetExtraProperties(Device device)
    {
        return device;
    }

    private static Application SetExtraProperties(Application application)
    {
        return application;
    }

    private static Group SetExtraProperties(Group group)
    {
        return group;
    }

    private static DirectoryRole SetExtraProperties(DirectoryRole role)
    {
        return role;
    }

    private static ServicePrincipal SetExtraProperties(ServicePrincipal principal)
    {
        return principal;
    }

    private static void AnonymizeEntityProperties(Entity entity, out string[] messages)
    {
        var messagesList = new List<string>();
        // Seeding from the id's hash ties the fake values to the entity: string hashes are stable
        // within one process, so the same id yields the same draws during a run.
        var random = new Random(entity.Id.GetHashCode());
        
        // Sorting by key fixes the order of random draws for a given seed, so each property gets a
        // repeatable value.
        foreach (var pair in entity.BackingStore.Enumerate().OrderBy(pair => pair.Key))
        {
                // additionalData is reset to an empty dictionary rather than null; this check
                // comes first, so its entry in the skip set never applies.
                if (pair.Key == "additionalData")
                {
                    entity.BackingStore.Set(pair.Key, new Dictionary<string, object>());
                    continue;
                }

                if (AnonymizeSetToNullProperties.Contains(pair.Key))
                {
                    entity.BackingStore.Set(pair.Key, (object) null);
                    continue;
                }

                // Skip-set keys and properties already null keep their current value.
                if (AnonymizeSkipProperties.Contains(pair.Key) || pair.Value == null) continue;
                var value = entity.BackingStore.Get<object>(pair.Key);

                // When no case matches, anonymizedValue stays null and is still written below, so
                // properties of unhandled types end up null and get reported.
                if (!GetAnonymizedProperty(value, random, out var anonymizedValue))
                {
                    var type = value.GetType();
                    // Builds a readable name for the message: for List<string>, type.Name is
                    // "List`1", dropping the last two characters gives "List", and the arguments
                    // give "List<String>".
                    var typeName = type.IsGenericType
                        ? $"{type.Name.Substring(0, type.Name.Length - 2)}<{string.Join(",", type.GenericTypeArguments.Select(arg => arg.Name))}>"
                        : type.Name;
                    messagesList.Add($"property '{pair.Key}' of type '{typeName}' of entity type '{entity.GetType().Name}': no anonymize function found --> set to NULL ");
                }

                entity.BackingStore.Set(pair.Key, anonymizedValue);
        }

        // Distinct collapses the same message raised by several properties.
        messages = messagesList.Distinct().ToArray();
    }

    /// <summary>
    /// Chooses a replacement by runtime type and returns false when no case applies;
    /// anonymizedProperty is then null.
    /// </summary>
    private static bool GetAnonymizedProperty(
        object property,
        Random random,
        out object anonymizedProperty
    )
    {
        anonymizedProperty = null;
        switch (property)
        {
            // Guid and bool values are returned unchanged.
            case Guid guid:
                anonymizedProperty = guid;
                break;
            case bool boolean:
                anonymizedProperty = boolean;
                break;
            case DateTimeOffset dateTime:
                // Random.Next excludes its upper bound, so this gives a year from 1950 to 2023, a
                // month from 1 to 11 and a day from 1 to 27, at midnight with the original offset.
                anonymizedProperty = new DateTimeOffset(
                    random.Next(1950, 2024), random.Next(1, 12), random.Next(1, 28),
                    0, 0, 0, dateTime.Offset);
                break;
            case string text:
                // Each string is replaced by simulator text drawn from the entity's seeded Random.
                anonymizedProperty = Simulator.GenerateText(random);
                break;
            case List<string> textList:
                // A string list is replaced by generated text passed through GetList.
                anonymizedProperty = Simulator.GenerateText(random).GetList();
                break;
            case DirectoryObject directoryObject:
                // Only the Id is carried over, so references still resolve while every other field
                // is dropped.
                anonymizedProperty = new DirectoryObject { Id = directoryObject.Id };
                break;
            case List<DirectoryObject> directoryObjects:
                anonymizedProperty = directoryObjects
                    .Select(directoryObject => new DirectoryObject { Id = directoryObject.Id })
                    .ToList();
                break;
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Anonymizes the given data in place and collects one message per distinct unhandled property
    /// type.
    /// </summary>
    public static void AnonymizeData(InMemoryGraphData data, out string[] messages)
    {
        var messagesList = new List<string>();
        
        // A null DirectoryRoles collection is tolerated and simply skipped.
        foreach (var role in data.DirectoryRoles?.Values ?? Enumerable.Empty<DirectoryRole>())
        {
            // Role members are reduced to id-only objects; the roles themselves do not go through
            // the property pass below.
            role.Members = role.Members.Select(member => new DirectoryObject { Id = member.Id}).ToList();
        }

        // Only users, groups, contacts, devices, applications and service principals go through
        // property anonymization, and null collections add nothing.
        var entities = new List<Entity>()
            .Concat(data.Users?.Values?.ToArray() ?? Array.Empty<User>())
            .Concat(data.Groups?.Values?.ToArray() ?? Array.Empty<Group>())
            .Concat(data.OrgContacts?.Values?.ToArray() ?? Array.Empty<OrgContact>())
            .Concat(data.Devices?.Values?.ToArray() ?? Array.Empty<Device>())
            .Concat(data.Applications?.Values?.ToArray() ?? Array.Empty<Application>())
            .Concat(data.ServicePrincipals?.Values?.ToArray() ?? Array.Empty<ServicePrincipal>());

        // ToList materializes the concatenation once before the entities are changed.
        foreach (var entity in entities.ToList())
        {
            AnonymizeEntityProperties(entity, out var entityMessages);
            messagesList.AddRange(entityMessages);
        }

        // Deduplicates messages across all entities, since many entities of one type report the
        // same property.
        messages = messagesList.Distinct().ToArray();
    }
}
