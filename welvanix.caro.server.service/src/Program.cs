/*
 * Starts the CARO server as a Windows service that hosts a fixed set of feature services. Main
 * first references each microservice assembly's Program type. It then hands a factory to
 * CreateWindowsService and runs the resulting program. The factory calls
 * PrepareInternalServiceList, which puts the common application services first and appends
 * serializer, logging, configuration, controller, install and startup features, choosing process
 * or in-program variants by one flag. An exception anywhere in startup or the run ends in a
 * console PANIC line.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.logging.local;
using welvanix.core.framework.services.logging.local.console;
using welvanix.core.framework.services.logging.local.file;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.serialization;
using welvanix.core.services.baseConfiguration;
using welvanix.core.services.controller;
using welvanix.core.services.logging;
using welvanix.core.services.netMQBroker;
using welvanix.core.services.taskAgent;
using welvanix.core.services.taskEngine;
using welvanix.suite.service;

namespace welvanix.caro.server.service
{
  public sealed class Program
  {
    public static void Main()
    {
      try
      {
        // Set before the list is built, because the same flag is passed below to choose the
        // process-based configuration and controller variants.
        Diagnostic.UseProcesses = true;

        // 1st: Referenzierung der Microservices (zur Einbindung dieser benötigt)
        if (typeof(welvanix.core.services.baseConfiguration.Program).FullName == null ||
            typeof(welvanix.core.services.claimServices.Program).FullName == null ||
            typeof(welvanix.core.services.controller.Program).FullName == null ||
            typeof(welvanix.core.services.credentialManager.Program).FullName == null ||
            typeof(welvanix.core.services.logging.Program).FullName == null ||
            typeof(welvanix.core.services.netMQBroker.Program).FullName == null ||
            typeof(welvanix.core.services.storage.Program).FullName == null ||
            typeof(welvanix.core.services.taskAgent.Program).FullName == null ||
            typeof(welvanix.core.services.taskEngine.Program).FullName == null ||
            typeof(welvanix.suite.service.Program).FullName == null
        )
        {
          // Thrown only if a referenced Program type reports a null FullName; the catch below
          // turns it into the PANIC output.
          throw new Exception("MicroService-Assembly missing!");
        }

        // The lambda defers building the feature array until the service program invokes the
        // factory, and each call creates fresh service instances.
        Run(CreateWindowsService(() => PrepareInternalServiceList(FrameworkServiceClusters.CommonApplicationServices, Diagnostic.UseProcesses).ToArray()));
      }
      catch (Exception ex)
      {
        // The exception is printed with its full text and not rethrown, so Main returns normally.
        Console.WriteLine($"PANIC: {ex}");
      }
    }

    public static WindowsServiceProgram CreateWindowsService(Func<IFeature[]> servicesFactory)
    {
      return new WindowsServiceProgram("CARO Server Service", servicesFactory);
    }

    /// <summary>
    /// With useProcesses true, the configuration and controller entries are the Process variants.
    /// With false, they are the Program variants, and the controller gets an empty callback.
    /// </summary>
    public static List<IFeature> PrepareInternalServiceList(IFeature[] commonApplicationServices, bool useProcesses = true)
    {
      // Copies the given array, so the caller's array is left unchanged and its services come
      // ahead of the appended ones.
      var features = new List<IFeature>(commonApplicationServices);
      features.AddRange(
        new IFeature[]
        {
          // FRMK-Features
          new JsonObjectSerializerService(),
          new LocalLoggerService(),
          new ConsoleLoggerService(),

          // für LOG-FILE-Anzeige LocalLoggerSrvice auf true stellen
          new FileLoggerService(false,"-service"),

          // CORE-Features
          useProcesses ? new ProcessMainServiceMicroServiceConfigurationService() : new ProgramMainServiceMicroServiceConfigurationService(),

          // Service-Satz CORE-Trinität
          useProcesses
            ? new ProcessMicroServiceControllerService()
            : new ProgramMicroServiceControllerService((sm, features) =>
            {
            }),

          //WELVANIX-Features
          new WindowsServiceInstallService(), //service install control
          new ProgramService(Environment.UserInteractive), // service-startup
        });

      return features;
    }

    public static void Run(WindowsServiceProgram windowsServiceProgram)
    {
      windowsServiceProgram.Run();
    }
  }
}
