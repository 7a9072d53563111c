/*
 * Runs at startup, only in web applications. It turns off trailing slashes and maps an extra
 * content route with the extension template. It trims the extension while that route resolves
 * content and registers CustomRouteParser as the IRouteParser. Uninitialize detaches both event
 * handlers that Initialize attaches.
 */
using EPiServer;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Web.Routing.Segments;
using System;
using System.Web.Routing;

namespace RewriteContentExtension.Initialization
{
    [ModuleDependency(typeof(InitializationModule))]
    public class StaticContentGeneratorModule : IConfigurableModule
    {
        public void Initialize(InitializationEngine context)
        {
            // Outside a web application, no handlers are attached and the trailing-slash setting
            // keeps its value.
            if (context.HostType != HostType.WebApplication)
            {
                return;
            }

            ContentRoute.UseTrailingSlash = false;

            ContentRoute.RoutingContent += ContentRoute_RoutingContent;
            Global.RoutesRegistered += Global_RoutesRegistered;

        }

        private void Global_RoutesRegistered(object sender, RouteRegistrationEventArgs e)
        {
            // The name must match the check in ContentRoute_RoutingContent, and the template must
            // match the one CustomRouteParser looks for; action defaults to "index".
            e.Routes.MapContentRoute("htmlContentRoute", "{language}/{node}/{partial}/{action}", defaults: new { action = "index" });
        }

        private void ContentRoute_RoutingContent(object sender, RoutingEventArgs e)
        {
            ContentRoute route = sender as ContentRoute;
            SegmentContext ctx = e.RoutingSegmentContext;
            // Other routes are left alone; on this route, with ".html", a RemainingPath of
            // "team.html" becomes "team".
            if (route.Name == "htmlContentRoute")
            {
                if (ctx.RemainingPath.EndsWith(Settings.ContentExtension))
                {
                    ctx.RemainingPath = ctx.RemainingPath.Substring(0, ctx.RemainingPath.LastIndexOf(Settings.ContentExtension));
                }
            }
        }

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // This registration makes the extension route's template go through CustomRouteParser.
            context.Container.Configure(r => r.For<IRouteParser>().Use<CustomRouteParser>());
        }

        public void Uninitialize(InitializationEngine context)
        {
            ContentRoute.RoutingContent -= ContentRoute_RoutingContent;
            Global.RoutesRegistered -= Global_RoutesRegistered;
        }


        public void Preload(string[] parameters)
        {

        }
    }
}
