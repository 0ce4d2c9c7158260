/*
 * OWIN startup that allows cross-origin requests from any origin and maps SignalR hubs at the
 * default path.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;

namespace welvanix.suite.webApi
{
    public sealed class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // Enable CORS Support
            app.UseCors(CorsOptions.AllowAll);
            
            app.MapSignalR();
        }
    }
}
