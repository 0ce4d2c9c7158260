/*
 * Flattens a list of object identities into one string per identity.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    public sealed class IdentitiesPropertyHandler : EntityPropertyHandler
    {
        public IdentitiesPropertyHandler()
        {
            IsSingleValue = false;

            DataType = 3; // string
            // Issuer "issuerA" with id "id1" gives "issuerA : id1"; a null part concatenates as
            // empty text.
            ConvertToPropertyDataValues = value => (value as List<ObjectIdentity>)?.Select(identity => identity.Issuer + " : " + identity.IssuerAssignedId).ToArray();
        }
    }
}
