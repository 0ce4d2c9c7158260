/*
 * Extension methods that read PropertyData items and arrays. The single-value readers take a
 * property's last value. The Mandatory variants throw when nothing is found, while the others
 * return null or an empty array.
 */
using welvanix.technologies.core.data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace welvanix.technologies.core.extensions
{
    public static class PropertyExtension
    {
        /// <summary>
        /// Throws if Values is null or empty. With Values {"a","b"} it returns "b".
        /// </summary>
        public static string GetMandatoryValue(this PropertyData property)
        {
            var propertyValue = property.Values.Last();
            return propertyValue;
        }

        /// <summary>
        /// Name matching is ordinal and case-insensitive. No match makes First throw
        /// InvalidOperationException, and an element with a null Name throws
        /// NullReferenceException.
        /// </summary>
        public static string GetMandatoryValue(this PropertyData[] properties, string name)
        {
            var propertyValue = properties.First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Values.Last();
            return propertyValue;
        }

        /// <summary>
        /// Tries the names in order and returns the first one whose last value is non-empty, so a
        /// property that is present but empty falls through to the next name.
        /// </summary>
        public static string GetMandatoryValue(this PropertyData[] properties, string[] names)
        {
            foreach (var name in names)
            {
                var property = properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                var value = property?.Values.LastOrDefault();

                if (!string.IsNullOrEmpty(value))
                {
                    return value; // Return the first match
                }
            }

            throw new KeyNotFoundException("None of the property names found: " + string.Join(", ", names));
        }

        public static string GetValue(this PropertyData property)
        {
            var propertyValue = property.Values?.LastOrDefault();
            return propertyValue;
        }

        /// <summary>
        /// Returns null when no property matches, or when the matching property's Values is null or
        /// empty.
        /// </summary>
        public static string GetValue(this PropertyData[] properties, string name)
        {
            var propertyValue = properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Values?.LastOrDefault();
            return propertyValue;
        }

        /// <summary>
        /// Returns the property's own array rather than a copy, so writing to it changes the
        /// property.
        /// </summary>
        public static string[] GetValues(this PropertyData property)
        {
            var propertyValues = property.Values ?? new string[0];
            return propertyValues;
        }

        public static string[] GetValues(this PropertyData[] properties, string name)
        {
            var propertyValues = properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Values ?? new string[0];
            return propertyValues;
        }
    }
}
