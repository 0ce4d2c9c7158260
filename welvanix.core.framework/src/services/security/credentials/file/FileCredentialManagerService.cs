/*
 * Stores user passwords in a file in the current user's configuration folder. In memory they are
 * kept as an array of user name and password pairs, guarded by one lock. Each password is
 * enciphered on its own with a key derived from the lower-cased user name; the whole array is then
 * serialized, enciphered with a second key and written as Base64. Load must run before any other
 * call: it reads the file, moves an older machine-wide file into the user folder, sets the file
 * name that Set and Delete save to, and registers a watcher that reloads the array when the file
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using System.Text;

namespace welvanix.core.framework.services.security.credentials.file
{
    /// <summary>
    /// System Service. Provide credential manager service.
    /// </summary>
    public sealed class FileCredentialManagerService : CredentialManagerService
    {
        /// <summary>
        /// Guards credentials and every read or write of the credentials file; the nested locks
        /// taken in loadCredentials are allowed because C# locks are re-entrant.
        /// </summary>
        private readonly object access = new object();

        #region Inner types

        private sealed class CredentialData
        {
            public string UserName
            {
                get;
                set;
            }

            public string Password
            {
                get;
                set;
            }
        }

        #endregion

        /// <summary>
        /// Null until a file has been loaded or a password has been set. Set and Delete replace the
        /// array instead of resizing it in place.
        /// </summary>
        private CredentialData[] credentials;
        private string credentialsFileName;

        #region Services references

        [InjectedService(RunLevel.Load)]
        private ILogger logger = null;

        [InjectedService(RunLevel.Load)]
        private IApplicationPath applicationPathService = null;

        [InjectedService(RunLevel.Load)]
        private IKeysProvider keysProvider = null;

        [InjectedService(RunLevel.Load)]
        private IHashing hashing = null;

        [InjectedService(RunLevel.Load)]
        private ICipher cipher = null;

        [InjectedService(RunLevel.Load)]
        private IFileSystem fileSystem = null;

        [InjectedService(RunLevel.Load)]
        private IFileWatcher fileWatcher = null;

        [InjectedService(RunLevel.Load)]
        private IObjectSerializer objectSerializer = null;

        #endregion

        /// <summary>
        /// Read Password. Should be used only on secured machine.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <returns>Password string</returns>
        public override string GetUserPassword(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName");
            }

            lock (this.access)
            {
                // User names match without regard to case; a missing user and an empty stored
                // password both lead to the exception below.
                var passwordString = (this.credentials?.FirstOrDefault(c => c.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase)))?.Password;
                if (string.IsNullOrEmpty(passwordString))
                {
                    throw new Exception("No credential found for user " + userName + "!");
                }

                // The per-user key is looked up by "c+m" followed by the Base64 hash of the
                // lower-cased user name, so names that differ only in case share one key, matching
                // the case-insensitive lookup.
                var passwordClearBytes = this.cipher.DecipherString(
                    this.keysProvider.GetKey("c+m" + Convert.ToBase64String(
                        this.hashing.GenerateHash(userName.ToLower())))
                    , passwordString);

                return passwordClearBytes;
            }
        }

        /// <summary>
        /// Write Password. Should be used only on secured machine.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="password">Password string</param>
        public override void SetUserPassword(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName");
            }

            if (password == null)
            {
                throw new ArgumentException("password --> null");
            }

            // Length counts UTF-16 characters, so a password of up to 512 characters is accepted.
            if (password.Length > 512)
            {
                throw new ArgumentOutOfRangeException("password", "The password has exceeded 512 bytes.");
            }

            this.LogInfo("Set password for user " + userName);

            lock (this.access)
            {
                // Works on a local reference so that a new user is added by building a new array,
                // which is then published to the field.
                var credentials = this.credentials;

                var credential = credentials?.FirstOrDefault(c => c.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase));
                if (credential == null)
                {
                    credential = new CredentialData { UserName = userName };
                    // The new entry is appended to a copy of the existing array, or to an empty
                    // one when nothing has been loaded yet.
                    credentials = new List<CredentialData>(credentials ?? new CredentialData[0]) { credential }.ToArray();
                }

                var passwordString = this.cipher.CipherString(
                    this.keysProvider.GetKey("c+m" + Convert.ToBase64String(
                        this.hashing.GenerateHash(userName.ToLower()))),
                    password);

                // For an existing user, this changes the entry inside the current array directly.
                credential.Password = passwordString;

                this.credentials = credentials;

                // Every change rewrites the whole file with all credentials.
                saveCredentials(this.credentialsFileName);
            }
        }

        /// <summary>
        /// Delete Password. Should be used only on secured machine.
        /// </summary>
        /// <param name="userName">User name</param>
        public override void DeleteUserPassword(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName");
            }

            this.LogInfo("Delete password for user " + userName);

            lock (access)
            {
                var credentials = new List<CredentialData>(this.credentials ?? new CredentialData[0]);
                // The file is rewritten only when an entry was removed; deleting an unknown user
                // changes nothing.
                if (credentials.RemoveAll(c => c.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    this.credentials = credentials.ToArray();

                    saveCredentials(this.credentialsFileName);
                }
            }
        }

        #region Service initialisation

        /// <summary>
        /// Load the service
        /// </summary>
        protected override void Load()
        {
            base.Load();
            // The same file name is used in both the user folder and the machine folder.
            var credentialsFileName = Path.Combine(this.applicationPathService.GetCurrentUserConfigurationPath(), "welvanix.base.json");
            var machineCredentialsFileName = Path.Combine(this.applicationPathService.MachineConfigurationPath, "welvanix.base.json");
            if (!this.fileSystem.FileExists(credentialsFileName) && this.fileSystem.FileExists(machineCredentialsFileName))
            {
                // Migration step, from LocalMachine to LocalUser clustering
                try
                {
                    loadCredentials(machineCredentialsFileName);
                    // The rename happens only after a successful load, so the machine file stays
                    // where it is if it cannot be read.
                    this.fileSystem.FileRename(machineCredentialsFileName, credentialsFileName);
                }
                catch (Exception ex)
                {
                    this.LogError("Error migrating credentials from file " + machineCredentialsFileName + ": " + ex.Message);
                    lock (this.access)
                    {
                        // If loading succeeded but the rename failed, the loaded credentials are
                        // written to the user file instead. If loading failed, credentials is
                        // still null and nothing is written.
                        if (this.credentials != null)
                        {
                            saveCredentials(credentialsFileName);
                        }
                    }
                }
            }
            else if (this.fileSystem.FileExists(credentialsFileName))
            {
                lock (this.access)
                {
                    try
                    {
                        loadCredentials(credentialsFileName);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Error reading credentials from file " + credentialsFileName + ": " + ex.Message);
                        this.LogDiagnostic("Error reading credentials from file " + credentialsFileName + ": " + ex.Message);
                        // An unreadable user file is replaced by one holding no credentials;
                        // saveCredentials warns when this overwrites a larger file.
                        this.credentials = null;
                        saveCredentials(credentialsFileName);
                    }
                }
            }

            // Set only now, after loading, so that Set and Delete save to the user file and never
            // to the machine file.
            this.credentialsFileName = credentialsFileName;
            // The handler takes the same lock. A failed reload only logs, and the previously
            // loaded array stays in place because loadCredentials assigns it only after
            // deserializing.
            fileWatcher.RegisterFileChangedHandler(credentialsFileName, credentialFileName =>
            {
                lock (this.access)
                {
                    try
                    {
                        loadCredentials(credentialFileName);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Error reading credentials from file " + this.credentialsFileName + ": " + ex.Message);
                        this.LogDiagnostic("Error reading credentials from file " + this.credentialsFileName + ": " + ex.Message);
                    }
                }
            });
        }

        #endregion

        #region Private methods

        private void loadCredentials(string credentialsFileName)
        {
            if (this.fileSystem.FileExists(credentialsFileName))
            {
                lock (this.access)
                {
                    // The file holds Base64 text of the enciphered bytes, and the key for the
                    // whole file is the ASCII bytes of the key named "cm".
                    var credentialsString = Convert.FromBase64String(this.fileSystem.ReadAllText(credentialsFileName));

                    credentialsString = this.cipher.DecipherBytes(
                        Encoding.ASCII.GetBytes(this.keysProvider.GetKey("cm")),
                        credentialsString);

                    // The deciphered bytes are UTF-8 JSON of the credential array; the passwords
                    // inside are still enciphered per user.
                    this.credentials = this.objectSerializer.Deserialize<CredentialData[]>(Encoding.UTF8.GetString(credentialsString), true);
                    if (this.credentials == null || this.credentials.Length == 0)
                    {
                        this.LogWarning(Environment.UserName + " file " + credentialsFileName + " does not contain any credential");
                    }
                    else
                    {
                        this.LogInfo(string.Format("{0} file {1} contains {2} credential(s) for user(s): {3}", Environment.UserName, credentialsFileName, this.credentials.Length, string.Join(", ", this.credentials.Select(c => c.UserName))));
                    }
                }
            }
            else
            {
                this.LogInfo(Environment.UserName + " file " + credentialsFileName + " not exist");
                this.LogDiagnostic(Environment.UserName + " file " + credentialsFileName + " not exist");
            }
        }

        private void saveCredentials(string credentialsFileName)
        {
            // Serializes the current array, null included, and reverses the steps of
            // loadCredentials: UTF-8 bytes, encipher with the "cm" key, Base64.
            string credentialsString = this.objectSerializer.Serialize(this.credentials, true);
            var credentialsByte = Encoding.UTF8.GetBytes(credentialsString);

            credentialsByte = this.cipher.CipherBytes(Encoding.ASCII.GetBytes(this.keysProvider.GetKey("cm")), credentialsByte);

            // Warns when the array is null and the existing file is larger than the new content, a
            // sign that credentials on disk are about to be replaced by none.
            if (this.credentials == null && this.fileSystem.FileExists(credentialsFileName) &&
                this.fileSystem.ReadAllBytes(credentialsFileName).Length > credentialsByte.Length)
            {
                this.LogWarning("Going to overwriting existing file containing at least one credential with 0 credentials!");
            }

            // Creates the folder first, because the user configuration folder may not exist yet on
            // the first save.
            this.fileSystem.CreateDirectory(Path.GetDirectoryName(credentialsFileName),true);
            this.fileSystem.WriteAllText(credentialsFileName, Convert.ToBase64String(credentialsByte));

            if (this.credentials == null || this.credentials.Length == 0)
            {
                this.LogWarning(Environment.UserName + " file " + credentialsFileName + " 0 credentials written!");
            }
            else
            {
                LogInfo($"{Environment.UserName} file {credentialsFileName} {this.credentials.Length} credential(s) written for user(s): {string.Join(", ", this.credentials.Select(c => c.UserName))}");
            }
        }

        #endregion
    }
}
