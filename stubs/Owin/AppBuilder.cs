// Stand-in for the Owin package's IAppBuilder, with the Cors and Web API extensions the project
// calls. The builder only records what the startup registers; WebApp.Start runs it.
using System.Collections.Generic;
using System.Web.Http;
using Microsoft.Owin.Cors;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    internal class AppBuilder : IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public CorsOptions Cors { get; set; }

        public HttpServer Server { get; set; }
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            ((AppBuilder)app).Cors = options;
            return app;
        }

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            ((AppBuilder)app).Server = new HttpServer(configuration);
            return app;
        }
    }
}
