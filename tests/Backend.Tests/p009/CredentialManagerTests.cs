/*
 * Runs a TCP credential-manager server in one service manager and a client in another, and checks
 * that set, get and delete through the client act on the server's in-memory store, with the
 * server's exception message passed back unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using welvanix.core.framework.services.configuration;
using welvanix.core.framework.services.environment;
using welvanix.core.framework.services.io;
using welvanix.core.framework.services.security.credentials;
using welvanix.core.framework.services.security.cyphering;
using welvanix.core.framework.services.serialization;
using welvanix.core.framework.services.threads;
using Xunit;

namespace Backend.Tests.p009
{
    public class CredentialManagerTests : IDisposable
    {
        /// <summary>
        /// Keeps passwords in a concurrent dictionary instead of the platform store; a missing user
        /// throws the exact message that the test expects from the client.
        /// </summary>
        private sealed class MemoryCredentialManager : CredentialManagerService
        {
            private readonly ConcurrentDictionary<string, string> passwords = new ConcurrentDictionary<string, string>();
            public override string GetUserPassword(string userName) => passwords.TryGetValue(userName, out var password) ? password : throw new Exception("No credential found for user " + userName + "!");
            public override void SetUserPassword(string userName, string password) => passwords[userName] = password;
            /// <summary>
            /// Deleting an unknown user does nothing.
            /// </summary>
            public override void DeleteUserPassword(string userName) => passwords.TryRemove(userName, out _);
        }

        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cm-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly ServiceManager server;
        private readonly ServiceManager client;

        public CredentialManagerTests()
        {
            // The server gets the thread, file-system and path services, with
            // FolderApplicationPath pointing its paths at the test folder.
            server = new ServiceManager(new ThreadChainService(), new ThreadCreatorService(), new ThreadPoolService(), new CipherService(), new JsonObjectSerializerService(),
                new ApplicationConfigurationService(), new FolderApplicationPath(folder), new ApplicationInfoService(), new FileSystemService(),
                new MemoryCredentialManager(), new TcpServerCredentialManagerService());
            // The server is brought to Run before the client, and Dispose ends them in the reverse
            // order.
            server.RunServices(RunLevel.Run);
            client = new ServiceManager(new CipherService(), new JsonObjectSerializerService(), new ApplicationConfigurationService(), new TcpClientCredentialManagerService());
            client.RunServices(RunLevel.Run);
        }

        public void Dispose()
        {
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ClientKeepsPasswordsInTheServersCredentialManager()
        {
            var credentialManager = client.GetFeature<ICredentialManager>();

            // A name containing a backslash must pass through the client unchanged.
            credentialManager.SetUserPassword("rabbitmq\\bob", "pw");

            Assert.Equal("pw", credentialManager.GetUserPassword("rabbitmq\\bob"));
            credentialManager.DeleteUserPassword("rabbitmq\\bob");
            // After the delete, the exception thrown on the server arrives at the client with the
            // same type and message.
            var exception = Assert.Throws<Exception>(() => credentialManager.GetUserPassword("rabbitmq\\bob"));
            Assert.Equal("No credential found for user rabbitmq\\bob!", exception.Message);
        }
    }
}
