/*
 * Starts the configuration console and assembles the services it runs with. Besides the framework
 * service clusters and the configuration infrastructure, it swaps in ConfigurationProgramService
 * as the IProgram. It then adds the configuration units chosen by the comma-separated units
 * command-line parameter, either directly as services or through configuration plugins that
 * contribute their own services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.configuration.iis.services;
using welvanix.core.configuration.interfaces;
using welvanix.core.configuration.mssql.plugins;
using welvanix.core.configuration.plugins;
using welvanix.core.configuration.services;
using welvanix.core.framework;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.program;

namespace welvanix.core.configuration.main
  {
  public sealed class Program : MainProgram<INoPlugin>
    {
    #region Main

    static void Main(String[] args)
      {
      new Program().Main();
      }

    #endregion


    #region Constructors

    public Program()
      : base("Base Settings")
      {
      }

    #endregion


    #region Overrided methodss

    protected override List<IFeature> GetInternalServices()
      {
      List<IFeature> services = new();

      services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
      services.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
      services.AddRange(FrameworkServiceClusters.CommunicationServices);
      services.AddRange(FrameworkServiceClusters.RemoteLoggingServices);
      services.Add(new ConfigurationLanguageStringResourceService());
      services.Add(new ConfigurationCertificatesService());
      services.Add(new ConfigurationManagerService());
      // Swaps the IProgram entry in the list for the configuration program that walks the units
      // interactively.
      services.ReplaceService(typeof(IProgram), new ConfigurationProgramService(), false);

      // The command line service is looked up in the list built so far. A value such as "MS-SQL,
      // License," yields MS-SQL and License, because parts are trimmed and empty ones dropped; a
      // missing parameter yields an empty array.
      var units = services.GetService<ICommandLine>(true)
                                .GetParameterValue("units", String.Empty)
                                .Split(',')
                                .Select(value => value.Trim())
                                .Where(value => !String.IsNullOrEmpty(value))
                                .ToArray();

      List<IConfigurationPlugin> configurationPlugins = new List<IConfigurationPlugin>();

      // An empty selection enables every unit; otherwise names match case-insensitively, and names
      // that match no unit are ignored without a message.
      if (units.Length == 0 || units.Any(unit => unit.Equals("WindowsFeatures",
                                                             StringComparison.OrdinalIgnoreCase)))
        {
        services.Add(new WindowsFeaturesService());
        }

      if (units.Length == 0 || units.Any(unit => unit.Equals("IIS-Configuration",
                                                             StringComparison.OrdinalIgnoreCase)))
        {
        services.Add(new IisConfigurationService());
        }

      if (units.Length == 0 || units.Any(unit => unit.Equals("User-Management",
                                                             StringComparison.OrdinalIgnoreCase)))
        {
        configurationPlugins.Add(new UserManagementConfigurationPlugin());
        }

      if (units.Length == 0 || units.Any(unit => unit.Equals("MS-SQL",
                                                             StringComparison.OrdinalIgnoreCase)))
        {
        configurationPlugins.Add(new MsSqlConfigurationPlugin());
        }

      if (units.Length == 0 || units.Any(unit => unit.Equals("License",
                                                             StringComparison.OrdinalIgnoreCase)))
        {
        configurationPlugins.Add(new LicenseConfigurationPlugin());
        }

      if (units.Length == 0 || units.Any(unit => unit.Equals("Diagnostics",
                                                             StringComparison.OrdinalIgnoreCase)))
        {
        configurationPlugins.Add(new DiagnosticsConfigurationPlugin());
        }

      // Each plugin receives the list built so far, including services added by plugins earlier in
      // this loop, and its returned services are appended in plugin order.
      foreach (IConfigurationPlugin configurationPlugin in configurationPlugins)
        {
        services.AddRange(configurationPlugin.GetPluginServices(services));
        }

      return services;
      }

    #endregion
    }
  }
