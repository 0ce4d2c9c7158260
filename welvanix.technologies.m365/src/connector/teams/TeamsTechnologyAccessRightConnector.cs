/*
 * Sorts Teams access entries by their rights and assigns each entry a rights category. Two rights
 * are compared as numbers only when both parse as long. Categories are looked up by fixed keys in
 * the caller's dictionary; an unknown right falls back to the 'entraId.custom' category and logs a
 * warning.
 */
using System.Collections.Generic;

using welvanix.core.framework.data.io;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.m365.connector.teams;

public sealed class TeamsTechnologyAccessRightConnector : Service, ITechnologyAccessRightConnector
{
    public int CompareAccessRights(AccessControlListEntryData ace1, AccessControlListEntryData ace2)
    {
        // If either Rights value does not parse as a long, the two entries count as equal; "edit"
        // against "7" gives 0.
        if(!long.TryParse(ace1.Rights, out var r1) || !long.TryParse(ace2.Rights, out var r2))
            return 0;

        // Uses numeric order, so "10" sorts after "9" and the result is positive.
        return r1.CompareTo(r2);
    }

    /// <summary>
    /// No entry is ever reported as enclosed in another.
    /// </summary>
    public bool IsAccessRightEnclosed(AccessControlListEntryData superAce, AccessControlListEntryData enclosedAce) =>
        false;
    
    public int CalculateCategory(Dictionary<string, AccessRightCategoryData> categories, AccessControlListEntryData ace)
    {
        var cid = string.Empty;
        // Matching is exact and case-sensitive, so "Edit" takes the fallback path.
        switch (ace.Rights)
        {
            case "write":
            case "edit":
                cid = "common.modify";
                break;
            case "read":
            case "view":
                cid = "common.readOnly";
                break;
        }

        // A missing key and a category whose Id is 0 both lead to the fallback below.
        var id = categories.TryGetValue(cid, out var accessCategory) ? accessCategory.Id : 0;

        if(id == 0)
        {
            var message = "teams access category not built in for rights '" + ace.Rights + "'. category 'entraId.custom' will be used";

            LogWarning(message);
            
            // The dictionary indexer throws KeyNotFoundException when 'entraId.custom' is absent.
            return categories["entraId.custom"].Id;
        }

        return id;
    }

    /// <summary>
    /// Returns null for every category.
    /// </summary>
    public string GetCategoryRights(AccessRightCategoryData accessRightCategory) => null;
}
