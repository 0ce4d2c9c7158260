/*
 * Enables Swagger documentation for a single API version with the default UI. The assembly
 * attribute makes Register run before application start, ahead of Application_Start.
 */
using System.Web.Http;
using WebActivatorEx;
using welvanix.suite.webApi;
using Swashbuckle.Application;

[assembly: PreApplicationStartMethod(typeof(SwaggerConfig), "Register")]

namespace welvanix.suite.webApi
{
    public sealed class SwaggerConfig
    {
        public static void Register()
        {
            GlobalConfiguration.Configuration
                .EnableSwagger(c =>
                    {
                        c.SingleApiVersion("v1", "welvanix.suite.webApi");
                    })
                .EnableSwaggerUi(c =>
                    {
                        
                    });
        }
    }
}
