/*
 * Strips the content extension from incoming paths before the base class resolves the node, and
 * appends it to outgoing URL segments that point at pages. Both directions read
 * Settings.ContentExtension on every call. Both check pages through the loader saved in the
 * constructor.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Web.Routing.Segments;
using System;
using System.Web.Routing;

namespace RewriteContentExtension
{
    public class CustomNodeSegment : NodeSegment
    {
        private IContentLoader _contentLoader;
        public CustomNodeSegment(string name, string friendlyUrlExtension, IUrlSegmentRouter urlSegmentRouter, IContentLoader contentLoader, UrlResolver urlResolver, IContentLanguageSettingsHandler contentLanguageSettingsHandler)
            : base(name, friendlyUrlExtension, urlSegmentRouter, contentLoader, urlResolver, contentLanguageSettingsHandler)
        {
            this._contentLoader = contentLoader;
        }

        protected override ContentReference GetIncomingNode(ContentReference contentLink, SegmentContext context)
        {
            PageData page = null;
            if (!String.IsNullOrEmpty(context.RemainingPath))
            {
                string[] segments = context.RemainingPath.Split(new char[] { '/' });
                bool extFound = false;
                for (int i = 0; i < segments.Length; i++)
                {
                    string segment = segments[i];
                    // Every segment that ends with the extension is trimmed, not only the last
                    // one; with ".html", "about/team.html" becomes "about/team".
                    if (segment.EndsWith(Settings.ContentExtension))
                    {
                        extFound = true;
                        segments[i] = segment.Substring(0, segment.LastIndexOf(Settings.ContentExtension));
                    }
                }

                // The trimmed path replaces RemainingPath only when an extension was found and
                // contentLink loads as PageData; otherwise the base class resolves the unchanged
                // path.
                if (extFound && _contentLoader.TryGet(contentLink, out page))
                {
                    context.RemainingPath = string.Join("/", segments);
                }
            }
            return base.GetIncomingNode(contentLink, context);
        }

        public override string GetVirtualPathSegment(RequestContext requestContext, RouteValueDictionary values)
        {
            string url = base.GetVirtualPathSegment(requestContext, values);
            PageData page = null;
            // Empty results and URLs that already end in the extension are returned as they are,
            // so the extension is never added twice.
            if (!String.IsNullOrEmpty(url)
                && !url.EndsWith(Settings.ContentExtension))
            {
                ContentReference contentLink = GetContentLink(requestContext, values);
                // The extension is added only when the route values give a content link that loads
                // as PageData; for example "about/team" becomes "about/team.html".
                if (contentLink != null
                    && _contentLoader.TryGet(contentLink, out page))
                {
                    url = url + Settings.ContentExtension;
                }
            }

            return url;
        }
    }
}
