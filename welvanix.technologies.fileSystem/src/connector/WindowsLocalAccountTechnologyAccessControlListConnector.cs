using System.Collections.Generic;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.fileSystem.connector
{
    /// <summary>An access control list connector instance is used to calculate the access control list flags and differences and cleanup access control lists.</summary>
    public sealed class WindowsLocalAccountTechnologyAccessControlListConnector : ITechnologyAccessControlListConnector
    {
        /// <summary>
        /// Always 0, since no technology-specific ACL flags apply to local accounts.
        /// </summary>
        public long CalculateAclFlags(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences)
        {
            return 0; // we can not calculate technology specific ACL flags in this case
        }

        /// <summary>
        /// Always an empty differences object, whatever ACLs are passed in.
        /// </summary>
        public AccessControlListDifferencesData CalculateAclDifferences(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences, ITechnologyAccessRightConnector accessRightConnector, Dictionary<string, AccessRightCategoryData> categories)
        {
            return new AccessControlListDifferencesData(); // we return an empty object here
        }

        public AccessControlListData CondenseAcl(AccessControlListData acl)
        {
            return acl; // we can not condense in this case
        }
    }
}
