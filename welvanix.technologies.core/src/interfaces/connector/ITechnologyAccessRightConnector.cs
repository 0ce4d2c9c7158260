/*
 * Compares and sorts single ACL entries for a technology: an int ordering of two entries, a test
 * whether one entry encloses another, an int category for an entry chosen from a string-keyed
 * dictionary, and the rights string of one category.
 */
namespace welvanix.technologies.core.interfaces.connector
{
    using System.Collections.Generic;
    using welvanix.core.framework.data.io;
    using welvanix.technologies.core.data;

    public interface ITechnologyAccessRightConnector
    {
        public int CompareAccessRights(AccessControlListEntryData ace1, AccessControlListEntryData ace2);

        public bool IsAccessRightEnclosed(AccessControlListEntryData superAce, AccessControlListEntryData enclosedAce);

        public int CalculateCategory(Dictionary<string, AccessRightCategoryData> categories, AccessControlListEntryData ace);

        public string GetCategoryRights(AccessRightCategoryData accessRightCategory);
    }
}
