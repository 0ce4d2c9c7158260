/*
 * Plain data holder for a login credential: a display name, an account reference id, type and
 * claim, a password string, and an untyped Properties object.
 */
using welvanix.core.framework.attributes;
using welvanix.technologies.core.data;
using System;

namespace welvanix.suite.webApi.data
{
    [PocoClass]
    public sealed class LoginCredentialDefinitionData
    {
        public string DisplayName { get; set; }
        public string AccountReferenceId { get; set; }
        public int AccountReferenceType { get; set; }
        public string AccountReferenceClaim { get; set; }
        public string EncryptedPassword { get; set; }
        public Object Properties { get; set; }
    }
}
