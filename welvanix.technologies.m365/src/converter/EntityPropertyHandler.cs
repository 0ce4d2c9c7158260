/*
 * Base for every property converter: a subclass sets the metadata and the two conversion delegates
 * in its constructor, and callers then read through GetPropertyData or write through SetProperty.
 * Both find the entity's property by reflection, using EntityPropertyName when set and otherwise
 * Name passed through FirstCharToUpper, and send the raw value through the matching delegate. A
 * null delegate marks that direction as unsupported.
 */
using System;
using System.Net.Http;
using welvanix.technologies.core.data.resource;
using welvanix.technologies.m365.extensions;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    public abstract class EntityPropertyHandler
    {
        public String Name { get; set; }
        public String DisplayName { get; set; }
        public Int32 DataType { get; set; }
        public Boolean IsHidden { get; set; }
        public Boolean IsReadOnly { get; set; }
        public Boolean IsSingleValue { get; set; }
 
        /// <summary>
        /// A new PropertyConfigurationData is built on each read, so it reflects the handler's
        /// current settings and edits to the returned object do not reach the handler.
        /// </summary>
        public PropertyConfigurationData ConfigurationData => new()
                                                              {
                                                                  DisplayName = DisplayName,
                                                                  DataType = DataType,
                                                                  IsHidden = IsHidden,
                                                                  IsReadOnly = IsReadOnly,
                                                                  IsSingleValue = IsSingleValue,
                                                                  Name = Name,
                                                                  TechnologyId = TechnologyId,
                                                              };

        public String EntityPropertyName { get; set; } // optional, if different from Name.FirstCharToUpper
        public Func<Object, String[]> ConvertToPropertyDataValues { get; set; }
        public Func<String[], Object> ConvertToPropertyObjectValue { get; set; }
        public Int32 TechnologyId { get; set; } = 4; // default Azure/M365

        protected EntityPropertyHandler() { }

        public core.data.PropertyData GetPropertyData(Object objectWithProperties)
        {
            // Both checks throw NotSupportedException rather than returning null, so a
            // misconfigured handler fails the first time it is used.
            if (ConvertToPropertyDataValues == null) { throw new NotSupportedException($"property '{Name}' -> no get-property-conversion for " + GetType().Name + " implemented"); }
            
            var property = objectWithProperties.GetType().GetProperty(EntityPropertyName ?? Name.FirstCharToUpper());
            if (property == null) { throw new NotSupportedException($"property '{Name}' -> not found for entity of type " + objectWithProperties.GetType().Name); }

            // The delegate receives the property's value even when it is null, so each converter
            // must handle null input itself.
            return new core.data.PropertyData { Name = Name,
                                                Values = ConvertToPropertyDataValues.Invoke(property?.GetValue(objectWithProperties)) };
        }

        public void SetProperty(Entity entity, String[] propertyDataValues)
        {
            // The read-only check runs first, so a read-only handler throws even if it also has a
            // setter delegate.
            if (IsReadOnly) { throw new NotSupportedException($"property '{Name}' -> is read only"); }
            if (ConvertToPropertyObjectValue == null) { throw new NotSupportedException($"property '{Name}' -> no set-property-conversion for " + GetType().Name + " implemented"); }
        
            // Unlike GetPropertyData, a property that is not found is skipped silently through the
            // null-conditional call.
            entity.GetType().GetProperty(EntityPropertyName ?? Name.FirstCharToUpper())
                             ?.SetValue(entity, ConvertToPropertyObjectValue.Invoke(propertyDataValues));
        }
    }
}
