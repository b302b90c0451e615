using System.Web.Http;
using Owin;

namespace ZenvoZa
{
    /// <summary>
    /// OWIN startup class that WebApp.Start uses to build the local API.
    /// </summary>
    public class Startup
    {
        // Startup WEB API
        public void Configuration(IAppBuilder app)
        {
            HttpConfiguration config = new HttpConfiguration();

            // Web API routes
            config.MapHttpAttributeRoutes();

            // The convention route needs an api/v3 prefix, matching the portal's path style.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/v3/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            // Ignoriši XML formatter
            config.Formatters.Remove(config.Formatters.XmlFormatter);

            app.UseWebApi(config);
        }
    }
}
