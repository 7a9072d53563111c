/*
 * Starts the host's engine with the plug-in's assembly through the example's host part, and checks
 * each job.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using EPiServer.Web.Routing.Segments;
using RewriteContentExtension;
using System;
using System.Configuration;
using Xunit;
using static Example.Program;

namespace Tests
{
    public class ModuleTests : IDisposable
    {
        private readonly InMemoryContentLoader loader = Pages();
        private readonly InitializationEngine engine;
        private string seen;

        public ModuleTests()
        {
            // Page 4 sits under the start page and its segment already ends in .html, so it can be
            // used to check that an outgoing URL does not get the extension twice.
            loader.Add(new PageData { ContentLink = new ContentReference(4), ParentLink = loader[0].ContentLink, URLSegment = "old.html" });
            engine = Start(loader, HostType.WebApplication);
            // Watch subscribes after Start, so in the event's invocation list it follows any
            // handler the modules attached during Initialize. seen therefore shows the path after
            // their changes.
            ContentRoute.RoutingContent += Watch;
        }

        public void Dispose()
        {
            // RoutingContent is static and outlives this instance, which xUnit creates anew for
            // each test, so the handler must be removed here.
            ContentRoute.RoutingContent -= Watch;
            engine.Uninitialize();
        }

        private void Watch(object sender, RoutingEventArgs e) => seen = e.RoutingSegmentContext.RemainingPath;

        [Fact]
        public void ModuleStartsOnlyInWebApplicationsAndDetaches()
        {
            Assert.IsType<CustomRouteParser>(ServiceLocator.Current.GetInstance<IRouteParser>());
            Assert.IsType<CustomNodeSegment>(((ContentRoute)engine.Routes["htmlContentRoute"]).Segments[1]);
            // A route that the test maps itself, after Start, is expected to keep the plain
            // NodeSegment. Index 1 is the node part of {language}/{node}.
            engine.Routes.MapContentRoute("plain", "{language}/{node}", null);
            Assert.IsType<NodeSegment>(((ContentRoute)engine.Routes["plain"]).Segments[1]);
            Assert.False(ContentRoute.UseTrailingSlash);
            engine.Uninitialize();
            // The first engine is stopped before a Service engine starts. Routing through the
            // first engine's routes must then leave the path unchanged, and the Service engine
            // must register no routes and leave the trailing slash as Initialize sets it.
            InitializationEngine service = Start(loader, HostType.Service);
            Route(engine.Routes.GetRouteData, "en/about/team.html");
            Assert.Equal("en/about/team.html", seen);
            Assert.True(ContentRoute.UseTrailingSlash);
            Assert.Empty(service.Routes);
        }

        [Fact]
        public void IncomingUrlWithExtensionResolvesPage()
        {
            Assert.Equal(new ContentReference(3), Route(engine.Routes.GetRouteData, "en/about/team.html"));
            Assert.Equal("en/about/team", seen);
            engine.Routes.MapContentRoute("other", "{language}/{node}/{partial}/{action}", null);
            Assert.Equal(new ContentReference(3), Route(engine.Routes["other"].GetRouteData, "en/about/team.html"));
            Assert.Equal("en/about/team.html", seen);
            Assert.Equal(new ContentReference(3), Route(engine.Routes["other"].GetRouteData, "en/about/team"));
        }

        [Fact]
        public void OutgoingPageUrlGetsExtensionOnce()
        {
            Assert.Equal("en/about/team.html", Url(engine, new ContentReference(3)));
            Assert.Equal("en/old.html", Url(engine, new ContentReference(4)));
        }

        [Fact]
        public void ExtensionComesFromAppSettingsWithHtmlFallback()
        {
            try
            {
                Assert.Equal(".html", Settings.ContentExtension);
                ConfigurationManager.AppSettings["X:ContentExtension"] = ".aspx";
                Assert.Equal("en/about/team.aspx", Url(engine, new ContentReference(3)));
            }
            finally
            {
                // AppSettings is shared by the whole process, so the key is removed even when an
                // assertion fails, leaving the .html fallback for the other tests.
                ConfigurationManager.AppSettings.Remove("X:ContentExtension");
            }
        }
    }
}
