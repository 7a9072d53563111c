/*
 * Stand-in for the content management host, written from the callers in src/.
 */
using EPiServer.Core;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Web.Routing.Segments;
using StructureMap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Routing;

namespace EPiServer.Core
{
    public class ContentReference
    {
        public ContentReference(int id) => ID = id;

        /// <summary>
        /// This is a plain settable property here, whereas in EPiServer it is read-only and comes
        /// from the current site definition.
        /// </summary>
        public static ContentReference StartPage { get; set; }
        public int ID { get; }

        public override bool Equals(object obj) => (obj as ContentReference)?.ID == ID;
    }

    public class PageData
    {
        public ContentReference ContentLink { get; set; }
        public ContentReference ParentLink { get; set; }
        public string URLSegment { get; set; }
        public string Name { get; set; }
    }
}

namespace EPiServer
{
    public interface IContentLoader
    {
        bool TryGet<T>(ContentReference contentLink, out T content) where T : class;
        IEnumerable<PageData> GetChildren(ContentReference contentLink);
    }

    public class InMemoryContentLoader : List<PageData>, IContentLoader
    {
        public bool TryGet<T>(ContentReference contentLink, out T content) where T : class
        {
            content = Find(p => p.ContentLink.Equals(contentLink)) as T;
            return content != null;
        }

        public IEnumerable<PageData> GetChildren(ContentReference contentLink) => FindAll(p => contentLink.Equals(p.ParentLink));
    }

    public static class Global
    {
        public static event EventHandler<RouteRegistrationEventArgs> RoutesRegistered;

        internal static void OnRoutesRegistered(RouteCollection routes) => RoutesRegistered?.Invoke(null, new RouteRegistrationEventArgs { Routes = routes });
    }
}

namespace EPiServer.ServiceLocation
{
    public static class ServiceLocator
    {
        public static IContainer Current { get; set; }
    }

    public class ServiceConfigurationContext
    {
        public IContainer Container { get; set; }
    }
}

namespace EPiServer.Framework
{
    public class ModuleDependencyAttribute : Attribute
    {
        /// <summary>
        /// The dependency is dropped in this stub, and the stub engine creates modules in GetTypes
        /// order. EPiServer instead initializes a module only after the modules it depends on.
        /// </summary>
        public ModuleDependencyAttribute(Type dependency)
        {
        }
    }
}

namespace EPiServer.Framework.Initialization
{
    public enum HostType
    {
        WebApplication,
        Service
    }

    public interface IConfigurableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    public class InitializationEngine
    {
        private List<IConfigurableModule> modules;

        public HostType HostType { get; set; }
        public RouteCollection Routes { get; } = new RouteCollection { RouteExistingFiles = true };

        public void Initialize(Assembly assembly, IContentLoader contentLoader)
        {
            Container container = new Container(r =>
            {
                r.For<IContentLoader>().Use(contentLoader);
                r.For<IContentLanguageSettingsHandler>().Use<ContentLanguageSettingsHandler>();
                r.For<IRouteParser>().Use<RouteParser>();
            });
            ServiceLocator.Current = container;
            ContentRoute.UseTrailingSlash = true;
            modules = assembly.GetTypes().Where(t => typeof(IConfigurableModule).IsAssignableFrom(t))
                .Select(t => (IConfigurableModule)Activator.CreateInstance(t)).ToList();
            modules.ForEach(m => m.ConfigureContainer(new ServiceConfigurationContext { Container = container }));
            modules.ForEach(m => m.Initialize(this));
            Global.OnRoutesRegistered(Routes);
        }

        /// <summary>
        /// In this stub, modules are uninitialized in the same order they were initialized.
        /// EPiServer uninitializes them in reverse order.
        /// </summary>
        public void Uninitialize() => modules.ForEach(m => m.Uninitialize(this));
    }
}

namespace EPiServer.Web
{
    public class InitializationModule
    {
    }

    public interface IContentLanguageSettingsHandler
    {
    }

    public class ContentLanguageSettingsHandler : IContentLanguageSettingsHandler
    {
    }

    public static class UrlRewriteProvider
    {
        public static string FriendlyUrlExtension = "";
    }
}

namespace EPiServer.Web.Routing
{
    public static class RoutingConstants
    {
        public const string NodeKey = "node";
    }

    public class UrlResolver
    {
    }

    public class RoutingEventArgs
    {
        public SegmentContext RoutingSegmentContext { get; set; }
    }

    public class RouteRegistrationEventArgs
    {
        public RouteCollection Routes { get; set; }
    }

    public interface IRouteParser
    {
        ISegment[] Parse(string url, IDictionary<string, ISegment> segmentMappings);
    }

    public class RouteParser : IRouteParser
    {
        public ISegment[] Parse(string url, IDictionary<string, ISegment> segmentMappings)
        {
            return url.Split('/').Select(p => p.Trim('{', '}'))
                .Select(n => segmentMappings.ContainsKey(n) ? segmentMappings[n] : new ParameterSegment(n)).ToArray();
        }
    }

    public static class RouteCollectionExtensions
    {
        public static void MapContentRoute(this RouteCollection routes, string name, string url, object defaults)
        {
            IContainer locator = ServiceLocator.Current;
            NodeSegment node = new NodeSegment(RoutingConstants.NodeKey, UrlRewriteProvider.FriendlyUrlExtension, DefaultUrlSegmentRouter.Create(locator), locator.GetInstance<IContentLoader>(), locator.GetInstance<UrlResolver>(), locator.GetInstance<IContentLanguageSettingsHandler>());
            ISegment[] segments = locator.GetInstance<IRouteParser>().Parse(url, new Dictionary<string, ISegment> { { node.Name, node } });
            routes.Add(name, new ContentRoute { Name = name, Segments = segments });
        }
    }

    public class ContentRoute : RouteBase
    {
        public static bool UseTrailingSlash { get; set; }
        public static event EventHandler<RoutingEventArgs> RoutingContent;
        public string Name { get; set; }
        public ISegment[] Segments { get; set; }

        public override RouteData GetRouteData(HttpContextBase httpContext)
        {
            SegmentContext context = new SegmentContext { RemainingPath = httpContext.Request.Path.Trim('/'), RouteData = new RouteData(this, null) };
            RoutingContent?.Invoke(this, new RoutingEventArgs { RoutingSegmentContext = context });
            return Segments.All(s => s.RouteDataMatch(context)) && context.RemainingPath == "" ? context.RouteData : null;
        }

        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            string path = string.Join("/", Segments.Select(s => s.GetVirtualPathSegment(requestContext, values)).Where(p => !string.IsNullOrEmpty(p)));
            return new VirtualPathData(this, UseTrailingSlash ? path + "/" : path);
        }
    }
}

namespace EPiServer.Web.Routing.Segments
{
    public interface ISegment
    {
        string Name { get; }
        bool RouteDataMatch(SegmentContext context);
        string GetVirtualPathSegment(RequestContext requestContext, RouteValueDictionary values);
    }

    public class SegmentContext
    {
        public string RemainingPath { get; set; }
        public RouteData RouteData { get; set; }

        public string NextPart => RemainingPath.Split('/')[0];

        public void ConsumePart() => RemainingPath = RemainingPath.Substring(Math.Min(NextPart.Length + 1, RemainingPath.Length));
    }

    public class ParameterSegment : ISegment
    {
        public ParameterSegment(string name) => Name = name;

        public string Name { get; }

        public bool RouteDataMatch(SegmentContext context)
        {
            if (context.NextPart != "")
            {
                context.RouteData.Values[Name] = context.NextPart;
                context.ConsumePart();
            }
            return true;
        }

        public string GetVirtualPathSegment(RequestContext requestContext, RouteValueDictionary values) => values[Name] as string;
    }

    public interface IUrlSegmentRouter
    {
    }

    public static class DefaultUrlSegmentRouter
    {
        public static IUrlSegmentRouter Create(IContainer serviceLocator) => null;
    }

    public class NodeSegment : ISegment
    {
        private readonly IContentLoader contentLoader;

        /// <summary>
        /// Only name and contentLoader are kept. The extension, router, resolver and language
        /// handler are ignored, unlike EPiServer's NodeSegment, which uses them.
        /// </summary>
        public NodeSegment(string name, string friendlyUrlExtension, IUrlSegmentRouter urlSegmentRouter, IContentLoader contentLoader, UrlResolver urlResolver, IContentLanguageSettingsHandler contentLanguageSettingsHandler)
        {
            Name = name;
            this.contentLoader = contentLoader;
        }

        public string Name { get; }

        public bool RouteDataMatch(SegmentContext context)
        {
            context.RouteData.Values[Name] = GetIncomingNode(ContentReference.StartPage, context);
            return true;
        }

        protected virtual ContentReference GetIncomingNode(ContentReference contentLink, SegmentContext context)
        {
            PageData child;
            while ((child = contentLoader.GetChildren(contentLink).FirstOrDefault(p => p.URLSegment == context.NextPart)) != null)
            {
                contentLink = child.ContentLink;
                context.ConsumePart();
            }
            return contentLink;
        }

        public virtual string GetVirtualPathSegment(RequestContext requestContext, RouteValueDictionary values)
        {
            string path = null;
            PageData page;
            for (ContentReference link = GetContentLink(requestContext, values); !Equals(link, ContentReference.StartPage) && contentLoader.TryGet(link, out page); link = page.ParentLink)
            {
                path = path == null ? page.URLSegment : page.URLSegment + "/" + path;
            }
            return path;
        }

        protected ContentReference GetContentLink(RequestContext requestContext, RouteValueDictionary values) => values[Name] as ContentReference;
    }
}
