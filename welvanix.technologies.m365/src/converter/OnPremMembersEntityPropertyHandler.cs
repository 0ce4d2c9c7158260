/*
 * Lists the ids of group members that carry an on-premises security identifier, read-only.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    public sealed class OnPremMembersEntityPropertyHandler : EntityPropertyHandler
    {
        public OnPremMembersEntityPropertyHandler()
        {
            IsSingleValue = false;
            IsReadOnly = true;

            DataType = 3;
            ConvertToPropertyDataValues = value =>
                                          {
                                            // Any value that is not a List of DirectoryObject
                                            // gives null rather than an empty array.
                                            if (value is not List<DirectoryObject> members) { return null; }

                                            // Null and empty identifiers are both excluded.
                                            var userIds = members.OfType<User>().Where(user => !string.IsNullOrEmpty(user.OnPremisesSecurityIdentifier)).Select(user => user.Id).ToArray();
                                            var groupIds = members.OfType<Group>().Where(group => !string.IsNullOrEmpty(group.OnPremisesSecurityIdentifier)).Select(group => group.Id).ToArray();

                                            // All user ids come before all group ids, whatever
                                            // their order in the member list.
                                            return userIds.Concat(groupIds).ToArray();
                                          };
        }
    }
}
