/*
 * Extension methods that read identifiers, display names and property data from Microsoft Graph
 * entities. Display names for subscribed and company SKUs come from the SkuServicePlanInfos lookup
 * tables. Other entities use the "displayName" value in their backing store, falling back to Id.
 * Property data merges backing-store entries with the entity's AdditionalData entries, unless the
 * caller opts out.
 */
using welvanix.technologies.core.data;
using welvanix.technologies.m365.resources;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;

namespace welvanix.technologies.m365.extensions;

public static class EntityExtensions
{
    public static string GetEntityDisplayName(this Entity entity)
    {
        switch (entity)
        {
            case SubscribedSku subscribedSku:
                return SkuServicePlanInfos.GetSkuDisplayName(subscribedSku.SkuPartNumber);
            case CompanySubscription companySubscription:
                return SkuServicePlanInfos.GetSkuDisplayName(companySubscription.SkuPartNumber);
            default:
                // A missing backing store or a missing "displayName" entry both yield null here,
                // so the entity Id is returned instead.
                return entity.BackingStore?.Get<string>("displayName") ?? entity.Id;
        }
    }

    public static string[] GetIds<T>(this IEnumerable<T> entities) where T : Entity
    {
        // A null sequence returns null, not an empty array.
        return entities?.Select(entity => entity.Id).ToArray();
    }

    public static Dictionary<string, T> GetIdDictionary<T>(this IEnumerable<T> entities) where T : Entity
    {
        // Entities without an Id are dropped. Two entities with the same Id make ToDictionary
        // throw ArgumentException.
        return entities.Where(entity => entity.Id is not null).ToDictionary(entry => entry.Id,
            entry => entry);
    }

    public static PropertyData[] GetPropertyData(this Entity entity, bool includeAdditionalData = true)
    {
        var dataList = entity.BackingStore?
                             .Enumerate()
                             .Where(pair => pair.Key != "additionalData")
                             .Select((pair) => pair.ToPropertyData())
                       ?? [];
        // With no backing store, dataList is the empty collection, so the list starts empty.
        var propertyDataList = new List<PropertyData>(dataList);
        if (includeAdditionalData)
        {
            propertyDataList.AddRange(entity.GetAdditionalPropertyData());
        }

        return propertyDataList.ToArray();
    }

    public static PropertyData[] GetAdditionalPropertyData(this Microsoft.Graph.Models.Entity entity)
    {
        return entity.AdditionalData?.Select((pair) => pair.ToPropertyData())
                                    .ToArray()
               ?? [];
    }

    public static bool IsGuest(this User user)
    {
        // A null UserType counts as not a guest. The comparison ignores case, so "Guest" and
        // "GUEST" both match.
        return user.UserType?.Equals("guest", StringComparison.OrdinalIgnoreCase) ?? false;
    }
}
