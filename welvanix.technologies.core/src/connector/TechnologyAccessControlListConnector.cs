/*
 * Base ACL connector that sums up how a child ACL relates to its parent ACL as a set of bit flags.
 * Detailed difference calculation and condensing are left to derived classes. CalculateAclFlags
 * ORs together four virtual checks: entry difference, owner difference, broken inheritance and
 * allow-before-deny ordering. A derived class can override any check without changing the bit
 * layout.
 */
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.simulation;
using welvanix.technologies.core.interfaces.connector;

using System.Collections.Generic;

namespace welvanix.technologies.core.connector
{
    public abstract class TechnologyAccessControlListConnector : ITechnologyAccessControlListConnector
    {
        protected readonly AccountReferenceEqualityComparer accountReferenceComparer = new AccountReferenceEqualityComparer();

        protected TechnologyAccessControlListConnector()
        {
        }

        public abstract AccessControlListDifferencesData CalculateAclDifferences(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences, ITechnologyAccessRightConnector accessRightConnector, Dictionary<string, AccessRightCategoryData> categories);

        public abstract AccessControlListData CondenseAcl(AccessControlListData acl);

        public long CalculateAclFlags(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences)
        {

            // When both ACLs are missing they count as identical: no bits are set and none of the
            // checks run.
            if (parentAcl is null && childAcl is null)
                return 0;

            // The bits combine: a protected non-root child whose owner differs from its parent's
            // gives 2 | 4 = 6. The inheritance bit is never set for the root.
            return (AreAcesDifferent(parentObjectType, parentAcl, childObjectType, childAcl, isRoot, ignoredAccountReferences) ? 1L /* ACEs differ */ : 0) |
			(AreOwnerDifferent(parentAcl, childAcl) ? 2L /* owner differs */ : 0) |
        (!isRoot && IsInheritanceBroken(childAcl) ? 4L /* inheritance broken */ : 0) |
        (HasAcesWrongOrder(childAcl) ? 8L /* ACEs in wrong order */ : 0);
        }

        protected virtual bool AreOwnerDifferent(AccessControlListData parentAcl, AccessControlListData childAcl)
        {
            // A missing ACL gives a null owner, which goes to the comparer unchanged.
            return !accountReferenceComparer.Equals(parentAcl?.OwnerAccountReference, childAcl?.OwnerAccountReference);
        }

        protected virtual bool AreAcesDifferent(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences)
        {
            // Checks only whether entry arrays are present. The result is true when exactly one
            // side has one, and false when both or neither do; entry contents are not compared
            // here.
            if (parentAcl?.Aces == null)
            {
                if (childAcl?.Aces == null)
                    return false;
            }

            if ((parentAcl?.Aces != null && childAcl?.Aces == null) || (parentAcl?.Aces == null))
                return true;

            return false;
        }

        protected virtual bool IsInheritanceBroken(AccessControlListData childAcl)
        {
            // A missing child ACL counts as not protected.
            return childAcl?.IsProtected ?? false;
        }

        protected virtual bool HasAcesWrongOrder(AccessControlListData childAcl)
        {
            if (childAcl?.Aces == null)
                return false;

            // Compares every pair i < j. An allow entry followed anywhere later by a deny entry
            // with the same Purpose is wrong order. Entries with different purposes are never
            // compared: allow(A) then deny(B) passes, while allow(A) then deny(A) sets the flag.
            // The cost grows with the square of the entry count.
            for (int i = 0; i < childAcl.Aces.Length - 1; i++)
            {
                for (int j = i + 1; j < childAcl.Aces.Length; j++)
                {
                    AccessControlListEntryData allowAce = childAcl.Aces[i];
                    AccessControlListEntryData denyAce = childAcl.Aces[j];

                    if (allowAce.IsAllow && denyAce.IsDeny && allowAce.Purpose == denyAce.Purpose)
                        return true;
                }
            }

            return false;
        }
    }
}
