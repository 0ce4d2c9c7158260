/*
 * Converts scoped role memberships into their ids for a multi-value property and rebuilds them as
 * memberships that carry only Id. Non-list input gives null.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Graph.Models;

using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter;

public sealed class ScopedMembersPropertyHandler : EntityPropertyHandler
{
    public ScopedMembersPropertyHandler()
    {
        IsSingleValue = false;
        DataType = 101; // directory object ids

        ConvertToPropertyDataValues =
            value => value is not List<ScopedRoleMembership> members ? null : members.GetIds();

        ConvertToPropertyObjectValue = values => values?.Select(value => new ScopedRoleMembership { Id = value })
            .ToList();
    }
}
