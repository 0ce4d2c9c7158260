// Stand-in for Microsoft.Owin.Cors (not served): UseCors adds the Web API CORS stand-in's handler
// with the options' policy to the app builder.
using System.Web.Http.Cors;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    public sealed class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions { Policy = new EnableCorsAttribute("*", "*", "*") { SupportsCredentials = true } };

        public EnableCorsAttribute Policy { get; set; }
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options) => app.Use(new CorsMessageHandler(options.Policy));
    }
}
