/*
 * Does the host's part: fills the pages, starts the engine and routes URLs both ways.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Initialization;
using RewriteContentExtension.Initialization;
using System;
using System.IO;
using System.Web;
using System.Web.Routing;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Routes each command-line URL, or the default one when none is given, through all
        /// registered routes and prints the matched page's name, then prints every page's outgoing
        /// URL. Start has to run first because it fills the routes, and Uninitialize runs last,
        /// once the routes are no longer used.
        /// </summary>
        public static void Main(string[] args)
        {
            InMemoryContentLoader loader = Pages();
            InitializationEngine engine = Start(loader, HostType.WebApplication);
            foreach (string url in args.Length > 0 ? args : new[] { "en/about/team.html" })
            {
                PageData page;
                // Route gives null when nothing matched. TryGet then finds no page, because Equals
                // against null compares a null ID with an int and fails, so the fallback text is
                // printed.
                Console.WriteLine(url + " -> " + (loader.TryGet(Route(engine.Routes.GetRouteData, url), out page) ? page.Name : "no page matched"));
            }
            foreach (PageData page in loader)
            {
                Console.WriteLine(page.Name + " <- " + Url(engine, page.ContentLink));
            }
            engine.Uninitialize();
        }

        /// <summary>
        /// Start takes the first entry as the start page, so it must stay at index 0. The other two
        /// pages form the chain about, then team, which gives the incoming path about/team for page
        /// 3.
        /// </summary>
        public static InMemoryContentLoader Pages() => new InMemoryContentLoader
        {
            new PageData { ContentLink = new ContentReference(1), Name = "Start" },
            new PageData { ContentLink = new ContentReference(2), ParentLink = new ContentReference(1), URLSegment = "about", Name = "About" },
            new PageData { ContentLink = new ContentReference(3), ParentLink = new ContentReference(2), URLSegment = "team", Name = "Team" }
        };

        public static InitializationEngine Start(InMemoryContentLoader loader, HostType hostType)
        {
            // This is set before Initialize because node segments begin incoming lookups at the
            // start page and stop building outgoing paths when they reach it.
            ContentReference.StartPage = loader[0].ContentLink;
            InitializationEngine engine = new InitializationEngine { HostType = hostType };
            engine.Initialize(typeof(StaticContentGeneratorModule).Assembly, loader);
            return engine;
        }

        public static ContentReference Route(Func<HttpContextBase, RouteData> route, string url)
        {
            // The request path is the URL with a leading slash. The result is null when no route
            // matched or when its node value is not a ContentReference.
            HttpContext http = new HttpContext(new HttpRequest("", "http://localhost/" + url, ""), new HttpResponse(TextWriter.Null));
            return route(new HttpContextWrapper(http))?.Values["node"] as ContentReference;
        }

        public static string Url(InitializationEngine engine, ContentReference page)
        {
            RouteValueDictionary values = new RouteValueDictionary { { "language", "en" }, { "node", page } };
            // requestContext is passed as null. An unregistered route name gives null from the
            // indexer and so a NullReferenceException.
            return engine.Routes["htmlContentRoute"].GetVirtualPath(null, values).VirtualPath;
        }
    }
}
