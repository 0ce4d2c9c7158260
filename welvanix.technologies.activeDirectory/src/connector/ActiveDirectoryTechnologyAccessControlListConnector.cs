/*
 * Adapts access control list handling for Active Directory. CondenseAcl merges compatible entries,
 * while difference calculation, ACE comparison and order checks are stubs that report no
 * differences and no misordering.
 */
using System.Collections.Generic;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.connector;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.activeDirectory.connector
{
    public sealed class ActiveDirectoryTechnologyAccessControlListConnector : TechnologyAccessControlListConnector
    {
        public override AccessControlListData CondenseAcl(AccessControlListData acl)
        {
            return acl.Condense(
                    delegate (AccessControlListEntryData ace1, AccessControlListEntryData ace2)
                    {
                        // Entries qualify for merging only with equal AccessType and
                        // HierarchyFlags and when neither carries extended properties; a null and
                        // an empty collection both count as none.
                        if (ace1.AccessType == ace2.AccessType && ace1.HierarchyFlags == ace2.HierarchyFlags)
                            if (ace1.ExtendedProperties == null || ace1.ExtendedProperties.Count == 0)
                                if (ace2.ExtendedProperties == null || ace2.ExtendedProperties.Count == 0)
                                    return true;

                        return false;
                    },
                    delegate (AccessControlListEntryData ace1, AccessControlListEntryData ace2)
                    {
                        // Both Rights strings are parsed as long, OR-ed and written back into
                        // ace1, e.g. "3" and "4" give "7". A non-numeric value makes long.Parse
                        // throw FormatException.
                        ace1.Rights = (long.Parse(ace1.Rights) | long.Parse(ace2.Rights)).ToString();
                    }
                );
        }

        public override AccessControlListDifferencesData CalculateAclDifferences(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences, ITechnologyAccessRightConnector accessRightConnector, Dictionary<string, AccessRightCategoryData> categories)
        {
            // An empty differences object is returned whatever the inputs.
            return new AccessControlListDifferencesData();
        }

        protected override bool AreAcesDifferent(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences)
        {
            return false;
        }

        protected override bool HasAcesWrongOrder(AccessControlListData childAcl)
        {
            return false;
        }
    }
}
