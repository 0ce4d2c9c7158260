/*
 * Tests claim, credential and configuration storage through two service managers:
 * StorageServer.Run hosts the storages, and StorageServer.Client reaches them over the in-memory
 * bus through registered external references. A second test calls InMemoryStoragePlugin directly.
 * It shows that the plugin adds services only when no SQL settings file exists, and that it then
 * removes the services it replaces from the list it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.claim;
using welvanix.core.framework.services.database;
using welvanix.storages.inMemory.plugins;
using welvanix.storages.inMemory.services;
using Xunit;

namespace Backend.Tests.pStub
{
    /// <summary>
    /// Joins the StorageServer collection, which disables parallel runs, because Run resets the
    /// shared in-memory bus broker.
    /// </summary>
    [Collection(nameof(StorageServer))]
    public class CoreStorageTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void ClaimCredentialAndConfigurationWrittenThroughOneServiceManagerAreReadThroughTheOther()
        {
            var server = StorageServer.Run(folder);
            var client = StorageServer.Client(folder, references => references
                .RegisterExternalFeatureReference<IClaimStorage>("welvanix.services.storage.claim")
                .RegisterExternalFeatureReference<ICredentialStorage>("welvanix.services.storage.credential")
                .RegisterExternalFeatureReference<IConfigurationStorage>("welvanix.services.storage.configuration"));
            var claims = client.GetFeature<IClaimStorage>();
            var credentials = client.GetFeature<ICredentialStorage>();
            var configuration = client.GetFeature<IConfigurationStorage>();

            // The returned id must lie above InternalClaimId, and a lookup with the id in
            // lowercase finds the same claim, so claim ids are expected to match
            // case-insensitively.
            var claimId = claims.AddOrUpdateClaim(new AccountReferenceData { Id = "CONTOSO", Type = 0 }, 3);
            claims.AddClaimAccountReference(claimId, new AccountReferenceData { Id = "S-1-5-21-1", Type = 1 });
            Assert.True(claimId > AccountReferenceData.InternalClaimId);
            Assert.Equal(claimId, claims.GetClaimId(new AccountReferenceData { Id = "contoso", Type = 0 }));
            Assert.Equal(new[] { "CONTOSO", "S-1-5-21-1" }, claims.GetClaim(claimId).AccountReferences.Select(reference => reference.Id));
            // A reference given with no Type is expected to yield 0 rather than a new claim id.
            Assert.Equal(0, claims.AddOrUpdateClaim(new AccountReferenceData { Id = "Builtin" }, 3));
            Assert.Null(claims.GetClaim(claimId + 1));
            // Adding a reference to an unknown claim must throw KeyNotFoundException with exactly
            // this message.
            Assert.Equal($"Claim {claimId + 1} does not exist.", Assert.Throws<KeyNotFoundException>(() => claims.AddClaimAccountReference(claimId + 1, new AccountReferenceData { Id = "x" })).Message);

            var credentialId = credentials.AddOrUpdateCredential(new LoginCredentialData { AccountReferenceId = "svc", AccountReferenceClaim = "CONTOSO", Password = new PasswordData("secret") });
            // The same account id and claim in a different case update the existing credential
            // rather than adding one, and the password set earlier survives an update that omits
            // it.
            Assert.Equal(credentialId, credentials.AddOrUpdateCredential(new LoginCredentialData { AccountReferenceId = "SVC", AccountReferenceClaim = "contoso", DisplayName = "Service" }));
            Assert.Equal("Service", credentials.GetCredential(credentialId).DisplayName);
            Assert.Equal("secret", credentials.GetCredentialPassword(credentialId).Data);
            Assert.Equal(-1, credentials.GetCredentialId("svc", 0, "FABRIKAM"));
            Assert.Equal(new[] { "SVC" }, credentials.GetSiteCredentials(3).Select(credential => credential.AccountReferenceId));

            configuration.SetValue(0, 1, 0, "reports.retention.days", 30L);
            configuration.SetValue(0, 1, 0, "reports.format", "pdf");
            Assert.Equal(30L, configuration.GetValue(0, 1, 0, "reports.retention.days", 0L));
            // A value set under one third argument is not seen under another, so the default comes
            // back.
            Assert.Equal("none", configuration.GetValue(0, 1, 1, "reports.format", "none"));
            Assert.Equal(new[] { "retention", "format" }, configuration.GetValuePathChildrenNames(0, 1, 0, "reports"));
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
        }

        [Fact]
        public void PluginStandsInOnlyWithoutSqlServerSettingsAndTakesOutWhatItReplaces()
        {
            // The settings file is placed in an etc folder beside the assembly holding
            // ClaimCacheService, where the plugin is expected to look for it.
            var settings = Path.Combine(Path.GetDirectoryName(typeof(ClaimCacheService).Assembly.Location), "etc", InMemoryStoragePlugin.MsSqlConfigurationFileName);
            var claimCache = new ClaimCacheService();
            var services = new List<IFeature> { claimCache, new DataBaseSchemaManagerService() };

            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            // Any content counts: even an empty JSON object makes the plugin contribute nothing
            // and leave the list untouched.
            File.WriteAllText(settings, "{}");
            try
            {
                Assert.Empty(new InMemoryStoragePlugin().GetPluginServices(services));
            }
            finally
            {
                File.Delete(settings);
            }
            Assert.Equal(2, services.Count);

            var standIns = new InMemoryStoragePlugin().GetPluginServices(services);
            Assert.Empty(services);
            Assert.Contains(standIns, service => service is InMemoryClaimStorageService);
            Assert.Contains(standIns, service => service is IClaimCache);
        }
    }
}
