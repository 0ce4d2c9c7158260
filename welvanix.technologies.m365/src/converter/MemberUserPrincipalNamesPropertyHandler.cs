/*
 * Lists the user principal names of a group's members, read-only.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    public sealed class MemberUserPrincipalNamesPropertyHandler : EntityPropertyHandler
    {
        public MemberUserPrincipalNamesPropertyHandler()
        {
            IsSingleValue = false;
            IsReadOnly = true;

            DataType = 3; // string
            // OfType keeps only User members, so groups and other directory objects give no entry.
            ConvertToPropertyDataValues = value => (value as List<DirectoryObject>)?.OfType<User>().Select(user => user.UserPrincipalName).ToArray();
        }
    }
}
