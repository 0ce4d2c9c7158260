/*
 * Converts an account reference given by name into one given by its Windows security identifier.
 * During the Register run level, the abstract base adds each concrete resolver to the injected
 * account reference resolver, along with a source and destination reference type; the concrete
 * resolver maps type 0 to type 1. A bare name with a claim set is first prefixed with the claim's
 * own account name. The name is then translated through NTAccount, and a new reference that keeps
 * the input's claim id is returned.
 */
using System;
using System.Linq;
using System.Security.Principal;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.accounts;
using welvanix.technologies.core.interfaces.accounts;

namespace welvanix.technologies.core.services.analysis
{
    public abstract class AccountReferenceTypeResolverService : Service, IAccountReferenceTypeResolver
    {
        [InjectedService(RunLevel.Register)]
        private IAccountReferenceResolver accountReferenceResolver;

        /// <summary>
        /// Source and destination reference types announced when this resolver is registered.
        /// </summary>
        public abstract int SourceAccountReferenceType { get; }
        public abstract int DestinationAccountReferenceType { get; }

        public abstract AccountReferenceData Resolve(AccountReferenceData accountReference);

        /// <summary>
        /// The base registration runs before this resolver adds itself to the account reference
        /// resolver.
        /// </summary>
        protected override void Register()
        {
            base.Register();
            accountReferenceResolver.RegisterAccountReferenceTypeResolver(this);
        }
    }
}

namespace welvanix.technologies.core.services.analysis
{
    public sealed class NameToSidAccountReferenceTypeResolverService : AccountReferenceTypeResolverService
    {
        private IClaimCache claimCache;

        public override int SourceAccountReferenceType => 0;
        public override int DestinationAccountReferenceType => 1;

        public override AccountReferenceData Resolve(AccountReferenceData accountReference)
        {
            // A null or empty id is rejected with ArgumentException before any claim or name
            // lookup.
            if (string.IsNullOrEmpty(accountReference.Id))
            {
                throw new ArgumentException("account name (" + accountReference.Id + ") should not contain any separator character ('\\' or '/')");
            }

            // Check if the account name is already fully qualified.
            // If not, use the account name with the known claim for resolution.
            string accountName;
            // A name is used as given when no claim is set (ClaimId 0) or when it already contains
            // '\' or '/'. For example, "CORP\alice" passes through unchanged, while "alice" with
            // claim 5 gets prefixed.
            if (accountReference.ClaimId == 0 || accountReference.Id.IndexOfAny(new[] { '\\', '/' }) >= 0)
            {
                accountName = accountReference.Id;
            }
            else
            {
                // The claim cache is fetched from the service manager on first need and kept for
                // later calls.
                claimCache = claimCache ?? ServiceManager.GetFeature<IClaimCache>();
                ClaimData claimData = claimCache.GetClaim(accountReference.ClaimId);
                // The claim's type 0 reference is preferred, otherwise its first one is used;
                // First throws if the claim has no references.
                AccountReferenceData claimAccountReferenceData =
                    claimData.AccountReferences.FirstOrDefault(ar => ar.Type == 0)
                    ?? claimData.AccountReferences.First();
                // A claim reference "CORP" and an id "alice" give "CORP\alice".
                accountName = claimAccountReferenceData.Id + @"\" + accountReference.Id;
            }
            // Translate throws IdentityNotMappedException when the name cannot be mapped to a
            // security identifier.
            var sid = (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
            // The result keeps the input's claim id and carries destination type 1.
            return new AccountReferenceData
            {
                Id = sid.ToString(),
                ClaimId = accountReference.ClaimId,
                Type = DestinationAccountReferenceType
            };
        }
    }
}
