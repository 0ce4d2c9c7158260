/*
 * General object helpers: JSON serialization, wrapping a value in a one-element array or list, and
 * reading an id or display name from Graph licenses, service plans and entities.
 * ToEntityPropertyJsonString writes compact JSON. It skips null and default values as well as the
 * SDK's BackingStore, OdataType and AdditionalData members.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.m365.data;
using welvanix.technologies.m365.resources;
using Microsoft.Graph.Models;
using Newtonsoft.Json;

namespace welvanix.technologies.m365.extensions;

public static class ObjectExtensions
{
    public static string ToJsonString(this object obj, Formatting formatting = Formatting.Indented) => 
        JsonConvert.SerializeObject(obj, formatting);
    
    /// <summary>
    /// A null argument gives a one-element array containing null, not an empty array.
    /// </summary>
    public static T[] GetArray<T>(this T obj) => [obj];
    
    public static List<T> GetList<T>(this T obj) => [obj];
    
    /// <summary>
    /// Licenses and service plans give their GUID as a string, or null when the GUID is missing.
    /// Entities give their Id, and every other object gives null.
    /// </summary>
    public static string GetId(this object obj)
    {
        switch (obj)
        {
            case AssignedLicense license:
            {
                if (!license.SkuId.HasValue) return null;
                return license.SkuId.Value.ToString();
            }
            case ServicePlanInfo plan:
            {
                if (!plan.ServicePlanId.HasValue) return null;
                return plan.ServicePlanId.Value.ToString();
            }
            case Entity entity:
                return entity.Id;
        }
        return null;
    }

    
    /// <summary>
    /// Service plans are resolved by ServicePlanName, not by id; unmatched types return null.
    /// </summary>
    public static string GetDisplayName(this object obj)
    {
        switch (obj)
        {
            case Entity entity:
                return entity.GetEntityDisplayName();
            case ServicePlanInfo plan:
                return SkuServicePlanInfos.GetServicePlanDisplayName(plan.ServicePlanName);
        }
        return null;
    }
    
    //--------------------------------------------------------

    public static string ToEntityPropertyJsonString(this object obj) => JsonConvert.SerializeObject(obj, entityPropertyIgnoreSettings);
    
    /// <summary>
    /// DefaultValueHandling.Ignore also drops false, 0 and empty-Guid values, not only nulls.
    /// </summary>
    private static readonly JsonSerializerSettings entityPropertyIgnoreSettings = new()
                                                                      {
                                                                          ContractResolver = new EntityPropertyJsonIgnoreResolver(),
                                                                          Formatting = Formatting.None,
                                                                          DefaultValueHandling = DefaultValueHandling.Ignore,
                                                                          NullValueHandling = NullValueHandling.Ignore
                                                                      };
    
    
    private sealed class EntityPropertyJsonIgnoreResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        private readonly HashSet<string> ignorePropertyNames = [ "BackingStore", "OdataType", "AdditionalData" ];

        /// <summary>
        /// Excluded members are still created but never written. The match uses the resolved JSON
        /// property name.
        /// </summary>
        protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            if (ignorePropertyNames.Contains(property.PropertyName))
                property.ShouldSerialize = _ => false;

            return property;
        }
    }
}
