/*
 * Lists group members' mail addresses, read-only.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    public sealed class MemberUserMailsPropertyHandler : EntityPropertyHandler
    {
        public MemberUserMailsPropertyHandler()
        {
            IsSingleValue = false;
            IsReadOnly = true;

            DataType = 3; // string
            // OfType drops every member that is not a User; a user without Mail falls back to
            // UserPrincipalName, which may itself be null.
            ConvertToPropertyDataValues = value => (value as List<DirectoryObject>)?.OfType<User>().Select(user => user.Mail ?? user.UserPrincipalName).ToArray();
        }
    }
}
