/*
 * Hands parsing to the standard RouteParser. For the extension route's template only, it swaps the
 * plain node segment for CustomNodeSegment so the extension is handled. Other templates get the
 * base segments back unchanged.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Web.Routing.Segments;
using System.Collections.Generic;

namespace RewriteContentExtension
{
    public class CustomRouteParser : IRouteParser
    {
        private RouteParser baseParser = new RouteParser();

        public ISegment[] Parse(string url, IDictionary<string, ISegment> segmentMappings)
        {
            ISegment[] segments = baseParser.Parse(url, segmentMappings);
            // This string must match exactly the template mapped in StaticContentGeneratorModule.
            if (url == "{language}/{node}/{partial}/{action}")
            {
                // The loop stops before the final segment, so a node segment in the last position
                // is not replaced.
                for (int i = 0; i < segments.Length - 1; i++)
                {
                    ISegment segment = segments[i];
                    // The exact type check skips subclasses of NodeSegment, CustomNodeSegment
                    // included.
                    if (segment.Name == RoutingConstants.NodeKey
                        && segment.GetType() == typeof(NodeSegment))
                    {
                        segments[i] = new CustomNodeSegment(RoutingConstants.NodeKey, UrlRewriteProvider.FriendlyUrlExtension, DefaultUrlSegmentRouter.Create(ServiceLocator.Current), ServiceLocator.Current.GetInstance<IContentLoader>(), ServiceLocator.Current.GetInstance<UrlResolver>(), ServiceLocator.Current.GetInstance<IContentLanguageSettingsHandler>());
                    }
                }
            }
            return segments;
        }
    }
}
