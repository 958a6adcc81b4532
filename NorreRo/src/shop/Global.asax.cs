/*
 * At application start, registers the routes: .axd resource requests bypass MVC, and other paths
 * map to controller/action/id, with action defaulting to Index and id optional.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Shop
{
    public class MvcApplication : HttpApplication
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
        }

        protected void Application_Start()
        {
            RegisterRoutes(RouteTable.Routes);
        }
    }
}
