/*
 * Maps file system access control entries to access right categories and compares their rights
 * masks. Rights arrive as decimal strings. CalculateCategory tries an ordered list of matchers on
 * the exact rights text plus purpose and hierarchy flags, and GetCategoryRights does the reverse
 * lookup by category name. The comparison methods parse the strings as numbers.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.data.io;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.fileSystem.connector
{
    public sealed class FileSystemTechnologyAccessRightConnector : ITechnologyAccessRightConnector
    {
        /// <summary>
        /// Order matters: the first converter that returns a non-zero id wins, and the last one
        /// accepts any entry, so common.special catches whatever the earlier ones reject. "131241"
        /// is shared by three converters that are told apart by Purpose and HierarchyFlags; with
        /// Purpose 0 and HierarchyFlags 1 it skips readAndExecute and lands on common.list. A
        /// category absent from the dictionary makes its converter return 0, so matching falls
        /// through to the next converter.
        /// </summary>
        private readonly Func<Dictionary<string, AccessRightCategoryData>, AccessControlListEntryData, int>[] categoryConverters = new Func<Dictionary<string, AccessRightCategoryData>, AccessControlListEntryData, int>[]
        {
            (categories, ace) => ace.Rights.Equals("983551") && categories.TryGetValue("common.fullControl", out AccessRightCategoryData accessRightCategory1) ? accessRightCategory1.Id : 0,
            (categories, ace) => ace.Rights.Equals("197055") && categories.TryGetValue("common.modify", out AccessRightCategoryData accessRightCategory2) ? accessRightCategory2.Id : 0,
            (categories, ace) => ace.Rights.Equals("131241") && (ace.Purpose == 1 || (ace.HierarchyFlags) == 3) && categories.TryGetValue("common.readAndExecute", out AccessRightCategoryData accessRightCategory3) ? accessRightCategory3.Id : 0,
            (categories, ace) => ace.Rights.Equals("131209") && (ace.HierarchyFlags) == 3 && categories.TryGetValue("common.readOnly", out AccessRightCategoryData accessRightCategory4) ? accessRightCategory4.Id : 0,
            (categories, ace) => ace.Rights.Equals("278") && categories.TryGetValue("common.writeOnly", out AccessRightCategoryData accessRightCategory5) ? accessRightCategory5.Id : 0,
            (categories, ace) => ace.Rights.Equals("131241") && (ace.HierarchyFlags) == 1 && categories.TryGetValue("common.list", out AccessRightCategoryData accessRightCategory6) ? accessRightCategory6.Id : 0,
            (categories, ace) => ace.Rights.Equals("131583") && categories.TryGetValue("fileSystem.restrictedModify", out AccessRightCategoryData accessRightCategory7) ? accessRightCategory7.Id : 0,
            (categories, ace) => ace.Rights.Equals("131241") && (ace.HierarchyFlags) == 0 && categories.TryGetValue("fileSystem.restrictedList", out AccessRightCategoryData accessRightCategory8) ? accessRightCategory8.Id : 0,
            (categories, ace) => categories.TryGetValue("common.special", out AccessRightCategoryData accessRightCategory9) ? accessRightCategory9.Id : 0
        };

        /// <summary>
        /// Several names share "131241", so converting a category to rights and back can yield a
        /// different category; names missing here, including common.special, give null.
        /// </summary>
        private readonly Dictionary<string, string> categoryRights = new Dictionary<string, string> {
            { "common.fullControl", "983551" },
            { "common.modify", "197055" },
            { "common.readAndExecute", "131241" },
            { "common.readOnly", "131209" },
            { "common.writeOnly", "278" },
            { "common.list", "131241" },
            { "fileSystem.restrictedModify", "131583" },
            { "fileSystem.restrictedList", "131241" }
        };

        public int CompareAccessRights(AccessControlListEntryData ace1, AccessControlListEntryData ace2)
        {
            // The comparison is numeric, so "278" sorts before "983551" even though it would not
            // as text; an unparsable mask on either side yields 0.
            return long.TryParse(ace1.Rights, out long ace1Mask) && long.TryParse(ace2.Rights, out long ace2Mask) ? ace1Mask.CompareTo(ace2Mask) : 0; // this approach allows sorting of equal rights with different syntactic constructs
        }

        public bool IsAccessRightEnclosed(AccessControlListEntryData superAce, AccessControlListEntryData enclosedAce)
        {
            // The enclosed entry's simplified hierarchy flags must be a subset of the super
            // entry's, and access type and purpose must match exactly.
            if (((superAce.HierarchyFlags.ToSimpleHierarchyFlags() & enclosedAce.HierarchyFlags.ToSimpleHierarchyFlags()) != enclosedAce.HierarchyFlags.ToSimpleHierarchyFlags())
                || superAce.AccessType != enclosedAce.AccessType || superAce.Purpose != enclosedAce.Purpose)
                return false;

            // This is a bitwise subset test on the parsed masks: super 7 encloses 5 because 7 & 5
            // is 5, but it does not enclose 9 because 7 & 9 is 1. Unparsable rights give false.
            return int.TryParse(superAce.Rights, out int superRights) && int.TryParse(enclosedAce.Rights, out int enclosedRights) && (superRights & enclosedRights) == enclosedRights;
        }

        public int CalculateCategory(Dictionary<string, AccessRightCategoryData> categories, AccessControlListEntryData ace)
        {
            int result = 0;

            foreach (Func<Dictionary<string, AccessRightCategoryData>, AccessControlListEntryData, int> converter in categoryConverters)
            {
                result = converter(categories, ace);
                if (result != 0)
                    break;
            }

            // The result stays 0 when no converter finds its category, for example with an empty
            // dictionary.
            return result;
        }

        public string GetCategoryRights(AccessRightCategoryData accessRightCategory)
        {
            return categoryRights.TryGetValue(accessRightCategory.Name, out string result) ? result : null;
        }
    }
}
