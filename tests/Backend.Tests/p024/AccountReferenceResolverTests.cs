using System.Collections.Generic;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.services.analysis;
using Xunit;

namespace Backend.Tests.p024
{
    public class AccountReferenceResolverTests
    {
        private static AccountReferenceData reference(string id, int type) => new AccountReferenceData { Id = id, Type = type };

        [Fact]
        public void SidTableResolvesNamesBothWaysAndWellKnownSids()
        {
            var serviceManager = new ServiceManager(new InMemoryAccountReferenceResolverService(new List<AccountReferenceData[]>
            {
                new[] { reference("S-1-5-21-100-200-300-1105", 1), reference("alice", 0) },
                new[] { reference("S-1-5-21-100-200-300-1106", 1), reference("bob", 0) },
            }), FakeService.Create((m, a) => null, typeof(IClaimCache)));
            serviceManager.RunServices(RunLevel.Run);
            var resolver = serviceManager.GetFeature<IAccountReferenceResolver>();

            Assert.Equal("alice", resolver.ResolveToName(reference("S-1-5-21-100-200-300-1105", 1)).Name);
            Assert.Equal("S-1-5-21-100-200-300-1106", resolver.Translate(reference("BOB", 0), 1).Id);
            // Each caller gets its own claim id; the table keeps claim id 0 for the next caller.
            Assert.Equal(5, resolver.Translate(new AccountReferenceData { Id = "alice", ClaimId = 5 }, 1).ClaimId);
            Assert.Equal(7, resolver.Translate(new AccountReferenceData { Id = "alice", ClaimId = 7 }, 1).ClaimId);
            // Everyone is named from the well-known SID table, not from the accounts.
            Assert.Equal(11000, resolver.ResolveToName(reference("S-1-1-0", 1)).PredefinedName.Id);
            // A SID that is neither in the table nor well known stays unresolved.
            Assert.Null(resolver.ResolveToName(reference("S-1-5-21-100-200-300-9999", 1)));
            serviceManager.RunServices(RunLevel.Terminate);
        }
    }
}
