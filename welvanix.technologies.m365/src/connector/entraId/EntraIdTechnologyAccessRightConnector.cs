/*
 * Maps Entra ID ACE rights strings to access-right category ids and orders ACEs by their numeric
 * rights. A category is looked up first among the "entraId." categories, then through a fixed
 * table that translates rights into common categories. If neither lookup finds one, a warning is
 * logged through the Service base class and "entraId.custom" is used. Enclosure is never reported,
 * and GetCategoryRights returns null.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.connector;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.m365.connector.entraId;

public sealed class EntraIdTechnologyAccessRightConnector : Service, ITechnologyAccessRightConnector
{
    /// <summary>
    /// Built lazily from the first categories dictionary passed to CalculateCategory and reused on
    /// every later call, even if the callers pass a different dictionary.
    /// </summary>
    private Dictionary<string, int> entraIdCategories;

    #region ITechnologyAccessRightConnector implementation

    public int CompareAccessRights(AccessControlListEntryData ace1, AccessControlListEntryData ace2)
    {
        // If either rights string does not parse as a long, the two ACEs count as equal. Examples:
        // "5" vs "12" gives -1, and "read" vs "12" gives 0.
        if (!long.TryParse(ace1.Rights, out var pairAccessRights) || !long.TryParse(ace2.Rights, out var otherAccessRights)) return 0;
        
        return pairAccessRights.CompareTo(otherAccessRights);
    }

    public bool IsAccessRightEnclosed(AccessControlListEntryData superAce, AccessControlListEntryData enclosedAce)
    {
        return false;

    }

    public int CalculateCategory(Dictionary<string, AccessRightCategoryData> categories, AccessControlListEntryData ace)
    {
        // The key drops only the first name segment, so "entraId.groups.read" becomes
        // "groups.read". Two categories that reduce to the same key would make ToDictionary throw.
        entraIdCategories ??= categories.Where(categoryData => categoryData.Value.Name.StartsWith("entraId.", StringComparison.Ordinal)).ToDictionary(pair => string.Join(".", pair.Value.Name.Split('.').Skip(1)), pair => pair.Value.Id);

        // Lookup order: the entraId key first, then categoryConverter into the caller's
        // categories. For example, "basic/update" becomes "common.modify", which yields that
        // category's Id. Any miss yields 0.
        var categoryId = (entraIdCategories.TryGetValue(ace.Rights, out var id) ? id : categoryConverter.TryGetValue(ace.Rights, out var category) ? categories.TryGetValue(category, out var categoryData) ? categoryData.Id : 0 : 0);

        if (categoryId == 0)
        {
            var warning = $"entraId access category not built in for rights '{ace.Rights}'. category 'entraId.custom' will be used";

            LogWarning(warning);

            // The caller's categories must contain "entraId.custom"; otherwise the indexer throws.
            return categories["entraId.custom"].Id;
        }

        return categoryId;
    }

    /// <summary>
    /// Translates known rights strings into common category keys. Several rights can share one
    /// target, for example "read" and "standard/read" both map to common.readOnly.
    /// </summary>
    private readonly Dictionary<string, string> categoryConverter = new()
    {
        { "allProperties/allTasks", "common.fullControl" },
        { "basic/update", "common.modify" },
        { "update", "common.writeOnly" },
        { "allProperties/update", "common.writeOnly" },
        { "standard/read", "common.readOnly" },
        { "read", "common.readOnly" },
        { "allProperties/read", "common.readOnly" },
        { "standard/limitedRead", "common.readOnly" },
        { "standard/restrictedRead", "common.readOnly" },
    };

    public string GetCategoryRights(AccessRightCategoryData accessRightCategory)
    {
        return null;
    }

    #endregion
}
