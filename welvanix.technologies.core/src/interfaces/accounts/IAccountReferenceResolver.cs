/*
 * Feature that turns account references into names, or into references of another type, through
 * type resolvers registered with it.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.accounts;

namespace welvanix.technologies.core.interfaces.accounts
{
    public interface IAccountReferenceResolver : IFeature
    {
        void RegisterAccountReferenceTypeResolver(IAccountReferenceTypeResolver accountReferenceTypeResolver);
        AccountNameData ResolveToName(AccountReferenceData accountReference);
        AccountReferenceData Translate(AccountReferenceData accountReference, int accountReferenceType);
    }
}
