/*
 * Keeps a second ServiceManager running with the remote logging, common, communication and health
 * client services, and exposes its ILogger as Logger. At Load, connect is registered as an
 * interval handler. On each tick it builds that manager until one reaches Run. When its run level
 * passes Run, the manager is exited and dropped, so a later tick builds a new one.
 */
using welvanix.core.framework;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services;
using welvanix.core.framework.services.system;
using welvanix.core.services.credentialManager.interfaces;
using System;
using System.Collections.Generic;
using welvanix.core.framework.extensions;

namespace welvanix.core.services.credentialManager.services {
  public sealed class ProxyService : Service, IProxy {
    public ILogger Logger { get; private set; }

    private int intervalHandle;
    [InjectedService(RunLevel.Load)] private IIntervalElapsed intervalElapsed;

    protected override void Load() {
      base.Load();
      intervalHandle = intervalElapsed.RegisterIntervalElapsedHandler(
        1,
        connect);
    }

    protected override void Exit() {
      // The handler is unregistered first so that connect cannot build a new manager after this
      // one has been shut down.
      intervalElapsed.UnregisterIntervalElapsedHandler(intervalHandle);
      proxyServiceManager?.RunServices(RunLevel.Exit);
      base.Exit();
    }

    private ServiceManager proxyServiceManager;

    private void connect(DateTime lastIntervalTime, DateTime currentIntervalTime) {
      if (proxyServiceManager == null) {
        try {
          List<IFeature> myServices = new List<IFeature>();
          myServices.AddRange(FrameworkServiceClusters.RemoteLoggingServices);
          myServices.AddRange(FrameworkServiceClusters.CommonApplicationServices);
          myServices.AddRange(FrameworkServiceClusters.CommunicationServices);
          myServices.Add(new ProxyProgramService());
          myServices.Add(new SystemHealthClientService(1));
          // The list's IEnvironment is replaced with this process's own instance, so both managers
          // share one environment.
          myServices.ReplaceService(typeof(IEnvironment), (IFeature)ServiceManager.GetFeature<IEnvironment>(), false);

          // The manager is kept in a local variable so proxyServiceManager is set only after Run
          // succeeds. A failed start is exited, and the next tick tries again.
          ServiceManager temporaryServiceManager = new ServiceManager(myServices.ToArray()) { Name = "CredentialManager" };
          if (temporaryServiceManager.RunServices(RunLevel.Run)) {
            proxyServiceManager = temporaryServiceManager;
            Logger = proxyServiceManager.GetFeature<ILogger>();
          } else {
            temporaryServiceManager.RunServices(RunLevel.Exit);
          }
        } catch {
          // On an exception both fields are cleared, so the next tick starts over.
          proxyServiceManager = null;
          Logger = null;
        }
      } else if (proxyServiceManager.CurrentRunLevel > RunLevel.Run) {
        proxyServiceManager.RunServices(RunLevel.Exit);
        proxyServiceManager = null;
        Logger = null;
      }
    }
  }
}
