/*
 * Reads named property values from a scanned entry. Names match case-insensitively, and an empty
 * array comes back instead of null when the entry or the property has no values.
 */
using System;
using System.Linq;
using welvanix.technologies.activeDirectory.data.scanner;

namespace welvanix.technologies.activeDirectory.extensions;

public static class ActiveDirectoryEntryDataExtension
{
	/// <summary>
	/// Takes the last of the values, or null when there are none.
	/// </summary>
	public static string GetPropertyValue(this ActiveDirectoryEntryData entry, string propertyName)
	{
		return entry.GetPropertyValues(propertyName).LastOrDefault();
	}

	public static string[] GetPropertyValues(this ActiveDirectoryEntryData entry, string propertyName)
	{
		if (entry.Properties == null || entry.Properties.Length == 0)
		{
			return new string[0];
		}

		var property = entry.Properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase));

		if (property != null && property.Values.Length != 0)
		{
			return property.Values;
		}

		return new string[0];
	}
}
