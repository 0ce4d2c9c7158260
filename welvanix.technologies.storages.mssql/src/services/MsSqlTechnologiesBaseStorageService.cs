/*
 * Gives MsSql storage services in this module one way to key an account reference. The hash is
 * built from the same key that GetAccountReferenceKey returns, so hash and key always describe the
 * same reference.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using welvanix.core.storages.mssql.services;

namespace welvanix.technologies.storages.mssql.services
{
    public abstract class MsSqlTechnologiesBaseStorageService : MsSqlCoreBaseStorageService
    {
        protected byte[] GetAccountReferenceHash(AccountReferenceData accountReference)
        {
            // Uses the inherited hashing member on the string key, so changing
            // GetAccountReferenceKey also changes every hash.
            return hashing.GenerateHash(GetAccountReferenceKey(accountReference));
        }

        protected string GetAccountReferenceKey(AccountReferenceData accountReference)
        {
            return accountReference.GetKey();
        }
    }
}
