/*
 * Web API configuration used by Application_Start that adds message handlers, allows cross-origin
 * calls and maps both attribute and convention routes.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using welvanix.core.framework;
using welvanix.core.framework.services;
using welvanix.suite.webApi.handlers;

namespace welvanix.suite.webApi
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Added first, so it comes before the optional logging handler in the pipeline.
            config.MessageHandlers.Add(new ServiceManagerMessageHandler());

            // A separate manager over the common cluster is only used to read the
            // webApi.logRequests setting, which defaults to false.
            ServiceManager serviceManager = new ServiceManager(FrameworkServiceClusters.CommonApplicationServices);
            if (serviceManager.GetFeature<welvanix.core.framework.interfaces.configuration.IApplicationConfiguration>(true).GetValue<bool>("webApi.logRequests", false))
            {
                config.MessageHandlers.Add(new LogMessageHandler());
            }

            // Allows any origin, header and method, with credentials permitted.
            EnableCorsAttribute corsAttribute = new EnableCorsAttribute("*", "*", "*") {SupportsCredentials = true};
            config.EnableCors(corsAttribute);
            
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
