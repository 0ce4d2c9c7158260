/*
 * Acts as the IProgram of the nested manager that ProxyService builds. It reports itself as not a
 * service program. A shutdown request runs the inherited ServiceManager's Exit level on a new
 * thread.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services;

namespace welvanix.core.services.credentialManager.services {
  public sealed class ProxyProgramService : Service, IProgram {
    public bool IsServiceProgram => false;

    [InjectedService(RunLevel.Run)]
    private IThreadCreator threadCreator;

    public void InitiateShutdown() {
      // Exit runs on its own thread, so InitiateShutdown returns without waiting for the services
      // to stop.
      threadCreator
        .CreateThread(
          () => ServiceManager.RunServices(RunLevel.Exit),
          true,
          System.Threading.ThreadPriority.Normal,
          "ProxyProgramService ShutDown")
        .Start();
    }
  }
}
