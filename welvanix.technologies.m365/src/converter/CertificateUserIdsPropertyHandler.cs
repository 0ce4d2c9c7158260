/*
 * Reads the certificate user ids held in an AuthorizationInfo value as a read-only string list.
 */
using System.Linq;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    public sealed class CertificateUserIdsPropertyHandler : EntityPropertyHandler
    {
        public CertificateUserIdsPropertyHandler()
        {       
            IsSingleValue = false;
            DataType = 3; // string
            // A value that is not an AuthorizationInfo, or has no ids, yields null rather than an
            // empty array.
            ConvertToPropertyDataValues = value => (value as AuthorizationInfo)?.CertificateUserIds?.ToArray();
        }
    }
}
