// Stand-in for Swashbuckle.Core (not served): the configuration calls of SwaggerConfig. The
// settings are kept in the HttpConfiguration's properties; no Swagger document or UI is served.
using System;
using System.Web.Http;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            var docsConfig = new SwaggerDocsConfig();
            configure?.Invoke(docsConfig);
            httpConfig.Properties["Swashbuckle.SwaggerDocsConfig"] = docsConfig;
            return new SwaggerEnabledConfiguration();
        }
    }

    public sealed class SwaggerDocsConfig
    {
        public string Version { get; private set; }

        public string Title { get; private set; }

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }
    }

    public sealed class SwaggerEnabledConfiguration
    {
        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure) => configure?.Invoke(new SwaggerUiConfig());
    }

    public sealed class SwaggerUiConfig
    {
    }
}
