/*
 * Feature that converts an account reference, with properties giving its source and destination
 * reference type numbers.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.technologies.core.data.accounts
{
    public interface IAccountReferenceTypeResolver : IFeature
    {
        int SourceAccountReferenceType { get; }
        int DestinationAccountReferenceType { get; }
        AccountReferenceData Resolve(AccountReferenceData accountReference);
    }
}
