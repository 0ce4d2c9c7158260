/*
 * Compares ACLs of a parent object and a child object for a technology, each given with its object
 * type. CalculateAclFlags reduces the comparison to a long of flags. CalculateAclDifferences
 * returns a structured result and also takes an access right connector and a string-keyed category
 * dictionary. Both take an isRoot flag and account references to ignore, and CondenseAcl turns one
 * ACL into another.
 */
namespace welvanix.technologies.core.interfaces.connector
{
    using System.Collections.Generic;
    using welvanix.core.framework.data.io;
    using welvanix.core.framework.data.security;
    using welvanix.technologies.core.data;

    public interface ITechnologyAccessControlListConnector
    {
        public long CalculateAclFlags(int parentObjectType, AccessControlListData parentAcl,
                                      int childObjectType, AccessControlListData childAcl,
                                      bool isRoot, AccountReferenceData[] ignoredAccountReferences);

        public AccessControlListDifferencesData CalculateAclDifferences(int parentObjectType, AccessControlListData parentAcl,
                                                                        int childObjectType, AccessControlListData childAcl,
                                                                        bool isRoot, AccountReferenceData[] ignoredAccountReferences,
                                                                        ITechnologyAccessRightConnector accessRightConnector,
                                                                        Dictionary<string, AccessRightCategoryData> categories);

        public AccessControlListData CondenseAcl(AccessControlListData acl);
    }
}
