/*
 * Implements the three credential operations as remote calls. Each call gets a new connection from
 * the subclass and opens it. It serializes a CredentialRequestData, ciphers it with the
 * upper-cased machine name as key, and sends it. It then reads one response, deciphers and
 * deserializes it, and either throws its Error or returns its Result.
 */
using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;

namespace welvanix.core.framework.services.security.credentials
{
    /// <summary>
    /// Credential Manager Client Service base implementation: each call sends one ciphered request
    /// to the ServerCredentialManagerService and reads its response.
    /// </summary>
    [AlwaysLoaded]
    public abstract class ClientCredentialManagerService : CredentialManagerService
    {
        [InjectedService(RunLevel.Load)]
        private ICipher cipher = null;

        [InjectedService(RunLevel.Load)]
        private IObjectSerializer objectSerializer = null;

        /// <summary>
        /// Subclasses supply the transport. The returned object is handed to the other three
        /// abstract methods and disposed at the end of every call.
        /// </summary>
        protected abstract IDisposable CreateConnection();

        protected abstract void OpenConnection(IDisposable connection);

        protected abstract void SendRequest(IDisposable connection, string request);

        protected abstract string ReceiveResponse(IDisposable connection);

        public override string GetUserPassword(string userName)
        {
            // A Result that is not a string makes this cast throw InvalidCastException; a null
            // Result passes through as null.
            return (string)this.call(CredentialManagerMethods.GetUserPassword, userName, null);
        }

        public override void SetUserPassword(string userName, string password)
        {
            this.call(CredentialManagerMethods.SetUserPassword, userName, password);
        }

        public override void DeleteUserPassword(string userName)
        {
            this.call(CredentialManagerMethods.DeleteUserPassword, userName, null);
        }

        private object call(int method, string userName, string password)
        {
            using (var connection = this.CreateConnection())
            {
                this.OpenConnection(connection);
                var request = this.objectSerializer.Serialize(new CredentialRequestData { Method = method, UserName = userName, Password = password }, false);
                // The server must decipher with the same key. For a machine named "host1" the key
                // is "HOST1".
                this.SendRequest(connection, this.cipher.CipherString(Environment.MachineName.ToUpper(), request));
                var response = this.ReceiveResponse(connection);
                var responseData = this.objectSerializer.Deserialize<CredentialResponseData>(this.cipher.DecipherString(Environment.MachineName.ToUpper(), response), false);
                // Only a null Error means success; even an empty Error string is thrown.
                if (responseData.Error != null)
                {
                    throw new Exception(responseData.Error);
                }
                return responseData.Result;
            }
        }
    }
}
