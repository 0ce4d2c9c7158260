/*
 * Runs two applications on one temporary folder that holds a settings file. The server runs the
 * communication and process services, a health client and the MS SQL base-configuration plugin's
 * services. The client runs only the communication services. Over IRpc, the client gets the named
 * base-configuration service and reads settings that must match the file. The folder is deleted in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.system;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.system;
using welvanix.core.storages.mssql.data;
using welvanix.core.storages.mssql.plugins;
using welvanix.core.storages.mssql.services;
using Backend.Tests.p009;
using Xunit;

namespace Backend.Tests.p019
{
    public class MsSqlBaseConfigurationTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own uniquely named folder, and Dispose deletes it
        /// recursively.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mssql-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void TheStorageReadsTheMsSqlSettingsFromTheBaseConfigurationService()
        {
            // Both applications use the same in-process message bus setting, so they can reach
            // each other.
            const string configuration = "{\"messageBusType\":\"inProcessNetMQ\"}";
            // The C# literal "\\\\" becomes "\\" in the JSON and a single backslash after parsing,
            // giving sql01\caro.
            File.WriteAllText(Path.Combine(folder, MsSqlDataBaseConfigurationService.FileName), "{\"DataBaseSource\":\"sql01\\\\caro\",\"DataBaseName\":\"caro\",\"IntegratedSecurity\":true,\"Version\":3}");
            var server = FolderApplicationPath.Run(folder, configuration, FrameworkServiceClusters.CommunicationServices, FrameworkServiceClusters.ProcessApplicationServices, [new SystemHealthClientService(CoreSystemComponents.BaseConfigurationService)], new MsSqlBaseConfigurationPlugin().GetPluginServices(new List<IFeature>()));
            var client = FolderApplicationPath.Run(folder, configuration, FrameworkServiceClusters.CommunicationServices);

            var settings = client.GetFeature<IRpc>().GetFeatureReference<IBaseConfiguration<MsSqlDataBaseConfigurationData>>(MsSqlDataBaseConfigurationService.ServiceName).BaseConfiguration;

            // Version is compared as 3L, so the JSON number must come back as a long.
            Assert.Equal(new object[] { "sql01\\caro", "caro", true, 3L }, new object[] { settings.DataBaseSource, settings.DataBaseName, settings.IntegratedSecurity, settings.Version });
            // The client stops before the server whose service it referenced.
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
        }
    }
}
