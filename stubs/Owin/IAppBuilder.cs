// Stand-in for OWIN's IAppBuilder (package Owin, not served). Middleware given to Use are Web API
// message handlers here, which the self-host program adds to its configuration.
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);
    }

    public sealed class AppBuilder : IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public List<object> Middleware { get; } = new List<object>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            Middleware.Add(middleware);
            return this;
        }
    }
}
