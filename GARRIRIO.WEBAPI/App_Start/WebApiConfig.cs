/*
 * Registers Web API routes: attribute routes first, then a conventional route that takes both
 * controller and action from the URL path, with an optional id.
 */
using System.Web;
using System.Web.Http;

namespace GARRIRIO.WEBAPI
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );         

        }
    }
}
