using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.resource;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.m365.converter;

namespace welvanix.technologies.m365.extensions;

public static class PropertyDataExtensions
{
    /// <summary>
    /// Keeps only entries whose Values contain at least one item. A null Values array throws here.
    /// </summary>
    public static PropertyData[] WithoutPropertiesWithEmptyValues(this IEnumerable<PropertyData> propertyData) => 
        propertyData.Where(data => data.Values.Any()).ToArray();
    
    //--------------------------------------------------------
    
    public static void AddPropertyData(this List<PropertyData> propertyDataList, string name, object value)
    {
        propertyDataList.Add(ToPropertyData(name, value));
    }
    
    public static void AddPropertyDataValues(this List<PropertyData> propertyDataList, PropertyConfigurationData data, params string[] values)
    {
        propertyDataList.Add(ToPropertyData(data.Name, values));
    }

    //--------------------------------------------------------

    public static void AddProperties(this ResourceData resource, object objectWithProperties, EntityPropertyHandler[] propertyHandlers)
    {
        if (objectWithProperties == null) return;
        
        if (resource.Properties == null) resource.Properties = [];
        // Appends to the existing properties rather than replacing them, so calling this twice
        // with the same handlers produces duplicate entries.
        resource.Properties = resource.Properties
                                      .Concat(propertyHandlers
                                                     .Select(handler => handler.GetPropertyData(objectWithProperties)))
                                      .ToArray();
    }
    
    public static void AddProperty<T>(this ResourceData resource, EntityPropertyHandler data, params T[] values)
    {
        if (resource.Properties == null) resource.Properties = [];
        resource.Properties = resource.Properties
                                      .Concat([ new PropertyData
                                                {
                                                    Name   = data.Name,
                                                    Values = values?.Select(obj => obj?.ToString()).ToArray()
                                                }])
                                      .ToArray();
    }
    
    //--------------------------------------------------------
    
    public static PropertyData ToPropertyData(this KeyValuePair<string, object> keyValuePair) => 
        ToPropertyData(keyValuePair.Key, keyValuePair.Value);
    
    /// <summary>
    /// Value types and strings become one ToString entry. JSON arrays give one entry per element,
    /// and other objects are stored as compact JSON. Null yields an empty array, not [""].
    /// </summary>
    public static PropertyData ToPropertyData(string name, object value)
    {
        var values = new List<string>();
        
        //if a null value gets added the object will remain a string array with an empty entry ("")
        //new string[] => [""]
        //if (new string[] is populated later then the array will also contain an empty string which is wrong
        if (!values.isValueTypeAddValueStringToList(value) && value != null)
        {
            //exclude JSON strings that are arrays already
            if (value is JsonElement element && element.ValueKind == JsonValueKind.Array)
                foreach (var jsonElement in element.EnumerateArray())
                    values.Add(jsonElement.ToString());
            
            //values is type of IEnumerable e.g. String array, List<string>, 
            else if (value is IEnumerable<object> multiValueEnumerable)
            {
                // Null entries are skipped, so ["a", null] becomes one value.
                foreach (var entry in multiValueEnumerable)
                {
                    if (values.isValueTypeAddValueStringToList(entry)) continue;
                    if (entry == null) continue;
                    values.Add(entry.ToEntityPropertyJsonString());
                }
            }
            
            //MultiValue Tuple<List<?>, ?> where first argument
            //is an array of values and a second argument some useless stuff 
            else if (value is Tuple<System.Collections.ICollection, int> enumerableTuple)
            {
                // Only Item1 is used. A collection that does not implement IEnumerable<object> is
                // treated as empty.
                var listEnumerable = (enumerableTuple.Item1 as IEnumerable<object>) ??
                                     Array.Empty<object>(); 
                foreach (var entry in listEnumerable)
                {
                    if (values.isValueTypeAddValueStringToList(entry)) continue;
                    values.Add(entry.ToEntityPropertyJsonString());
                }
            }
            
            //values is any class (ignore things like class backing stores)
            else values.Add(value.ToEntityPropertyJsonString());
        }

        return ToPropertyData(name, values.ToArray());
    }
    
    public static PropertyData ToPropertyData(string name, params string[] values)
    {
        // Only the exact name "id" is renamed, to "entraId"; the lookup is case-sensitive.
        var convertedName = name.getPropertyName();
        return new PropertyData
               {
                   Name = convertedName, 
                   Values = values
               };
    }
    
    //--------------------------------------------------------
    
    private static Dictionary<string, string> propertyNameMapping = new()
                                                                    {
                                                                        { "id", "entraId" }
                                                                    };

    private static string getPropertyName(this string name) => 
        propertyNameMapping.TryGetValue(name, out var value) ? value : name;

    
    
    /// <summary>
    /// Side effect: when this returns true, the value's string has already been added to the list,
    /// so callers must not add it again.
    /// </summary>
    private static bool isValueTypeAddValueStringToList(this List<string> valueList, object value)
    {
        // for various reasons values of type String are threated as a valueType::structure 
        // for this usecase it doesn't matter so other values added to IEnumerables with ValueType type are made compatible 
        // the type cannot just switched out though - some stuff will break
        var isValueTypeOrString = (value?.GetType().IsValueType == true ||
                                   value is string) && 
                                  (value is not JsonElement element
                                      || element.ValueKind != JsonValueKind.Array);

        // JsonElement is a struct, so non-array elements such as strings and numbers are added
        // here as text.
        if (isValueTypeOrString) valueList.Add(value.ToString());
        
        return isValueTypeOrString;
    }
}
