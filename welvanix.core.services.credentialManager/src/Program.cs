/*
 * Hosts the credential manager process. Main starts a Program with the default name.
 * GetInternalServices builds the feature list that the MainProgram base runs: the common, process
 * and time clusters, then KeysProviderService, FileCredentialManagerService,
 * TcpServerCredentialManagerService, ProxyService and a FileLoggerService.
 */
using System.Collections.Generic;
using welvanix.core.framework;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.logging.local.file;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.security.credentials;
using welvanix.core.framework.services.security.credentials.file;
using welvanix.core.framework.services.security.keys;
using welvanix.core.services.credentialManager.services;

namespace welvanix.core.services.credentialManager {
  public sealed class Program : MainProgram<INoPlugin> {
    /// <summary>
    /// The instance id is appended to the name, so 3 gives "Credential Manager 3".
    /// </summary>
    public Program(int instanceId) : base("Credential Manager " + instanceId) { }
    public Program() : base("Credential Manager") { }

    public static void Main(string[] args) {
      new Program().Main();
    }

    protected override List<IFeature> GetInternalServices() {
      List<IFeature> internalServices = new List<IFeature>();
      internalServices.AddRange(FrameworkServiceClusters.CommonApplicationServices);
      internalServices.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
      internalServices.AddRange(FrameworkServiceClusters.TimeServices);
      internalServices.Add(new KeysProviderService());
      internalServices.Add(new FileCredentialManagerService());
      internalServices.Add(new TcpServerCredentialManagerService());
      internalServices.Add(new ProxyService());
      // The "-credentialManager" suffix is passed to FileLoggerService so this process's log
      // output is told apart from others.
      internalServices.Add(new FileLoggerService(false, "-credentialManager"));
      return internalServices;
    }
  }
}
