/*
 * Supplies the Teams ACL connector, which does no ACL work. Every method ignores the parent,
 * child, root flag and ignored accounts it receives. Flags always come back as 0, differences as a
 * newly constructed empty object, and condensing returns the same list it was given.
 */
using System.Collections.Generic;

using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.m365.connector.teams;

/// <summary>
/// Holds no state, so one instance can serve any number of calls in any order.
/// </summary>
public sealed class TeamsTechnologyAccessControlListConnector : ITechnologyAccessControlListConnector
{
    /// <inheritdoc cref="ITechnologyAccessControlListConnector.CalculateAclFlags" />
    public long CalculateAclFlags(int parentObjectType, AccessControlListData
        parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot,
        AccountReferenceData[] ignoredAccountReferences)
        => 0;

    /// <inheritdoc cref="ITechnologyAccessControlListConnector.CalculateAclDifferences" />
    public AccessControlListDifferencesData CalculateAclDifferences(int parentObjectType,
        AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot,
        AccountReferenceData[] ignoredAccountReferences, ITechnologyAccessRightConnector accessRightConnector,
        Dictionary<string, AccessRightCategoryData> categories) => new();

    /// <inheritdoc cref="ITechnologyAccessControlListConnector.CondenseAcl" />
    public AccessControlListData CondenseAcl(AccessControlListData acl) => acl;
}
