/*
 * Compares a parent and a child Entra ID access control list. CalculateAclFlags is a quick check
 * that only compares ACE counts and owner ids and packs the results into bit flags.
 * CalculateAclDifferences builds the actual difference record, but only for two specific
 * parent/child object-type combinations; for any other pair it reports just the child's owner.
 * CondenseAcl hands back the ACL it was given. Ignored accounts, the root flag and the categories
 * are not consulted.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.connector;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.m365.connector.entraId;

public sealed class EntraIdTechnologyAccessControlListConnector : ITechnologyAccessControlListConnector
{
    #region ITechnologyAccessControlListConnector implementation

    public long CalculateAclFlags(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences)
    {
        // Bit 1 is set when the ACE counts differ, and bit 2 when the owner ids differ. A null ACL
        // or a null Aces array counts as zero ACEs. Example: parent with 3 ACEs and owner "a",
        // child with 3 ACEs and owner "b", gives 0 | 2 = 2. Two null owners compare equal and add
        // nothing.
        return ((parentAcl?.Aces?.Length ?? 0) != (childAcl?.Aces?.Length ?? 0) ? 1 : 0) |
                (parentAcl?.OwnerAccountReference?.Id != childAcl?.OwnerAccountReference?.Id ? 2 : 0);
    }

    public AccessControlListDifferencesData CalculateAclDifferences(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences, ITechnologyAccessRightConnector accessRightConnector, Dictionary<string, AccessRightCategoryData> categories)
    {
        var aclDifferences = new AccessControlListDifferencesData();

        // For this exact pair of type values, every child ACE is reported as added. This path
        // requires childAcl to be non-null.
        if (parentObjectType == 1073741825 && childObjectType == 1073741824)
        {
            aclDifferences.AddedAces = childAcl.Aces;
        }

        // The child type is tested as a bit mask, so any child type with that bit set matches.
        // This cannot overlap the previous branch, because the parent type values differ.
        if (parentObjectType == 1073741824 && (childObjectType & 536870912) == 536870912)
        {
            // Added ACEs are reported only when the counts differ, and then only the child's
            // non-inherited entries; with equal counts AddedAces keeps its default. parentAcl is
            // dereferenced here without a null check.
            if((parentAcl.Aces?.Length ?? 0) != (childAcl.Aces?.Length ?? 0)) aclDifferences.AddedAces = childAcl.Aces?.Where(ace => !ace.IsInherited).ToArray();
        }

        // The owner is copied from the child on every call, even when it matches the parent's
        // owner.
        aclDifferences.NewOwner = childAcl.OwnerAccountReference;

        return aclDifferences;
    }

    public AccessControlListData CondenseAcl(AccessControlListData acl)
    {
        return acl;
    }

    #endregion
}
