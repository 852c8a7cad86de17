// Stand-in for Microsoft.AspNet.FriendlyUrls, which NuGet does not serve here: only the members that
// RouteConfig and ViewSwitcher call. It routes extensionless URLs to their .aspx pages and records the
// view (Mobile or Desktop) asked for through the route "AspNet.FriendlyUrls.SwitchView"; in the mobile
// view, its module (registered in Web.config) renders a page whose master is X.Master with X.Mobile.Master.
using System;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;
using System.Web.UI;
using Microsoft.AspNet.FriendlyUrls.Resolvers;

namespace Microsoft.AspNet.FriendlyUrls
{
    /// <summary>
    /// Only Off is defined in this stub; the real enum also has Temporary and Permanent.
    /// </summary>
    public enum RedirectMode
    {
        Off
    }

    public class FriendlyUrlSettings
    {
        public RedirectMode AutoRedirectMode { get; set; }
    }

    public class FriendlyUrlsModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PreRequestHandlerExecute += (sender, e) =>
            {
                HttpContext context = ((HttpApplication)sender).Context;
                if (context.Handler is Page page && WebFormsFriendlyUrlResolver.IsMobileView(new HttpContextWrapper(context)))
                {
                    page.PreInit += (s, a) =>
                    {
                        string master = page.MasterPageFile;
                        if (master != null && master.EndsWith(".Master"))
                        {
                            string mobile = master.Substring(0, master.Length - ".Master".Length) + ".Mobile.Master";
                            if (HostingEnvironment.VirtualPathProvider.FileExists(mobile))
                            {
                                page.MasterPageFile = mobile;
                            }
                        }
                    };
                }
            };
        }

        public void Dispose()
        {
        }
    }

    public static class RouteCollectionExtensions
    {
        public const string ViewCookie = "AspNet.FriendlyUrls.View";

        /// <summary>
        /// The settings argument is ignored in this stub, so AutoRedirectMode has no effect; the
        /// real library reads it to redirect requests for .aspx URLs to their extensionless form.
        /// </summary>
        public static void EnableFriendlyUrls(this RouteCollection routes, FriendlyUrlSettings settings)
        {
            routes.Add("AspNet.FriendlyUrls.SwitchView", new Route("__FriendlyUrls_SwitchView/{view}", new RouteValueDictionary { { "__FriendlyUrls_SwitchViews", true } }, new SwitchViewRouteHandler()));
            routes.Add(new ExtensionlessRoute());
        }

        private class ExtensionlessRoute : RouteBase
        {
            public override RouteData GetRouteData(HttpContextBase httpContext)
            {
                string path = httpContext.Request.AppRelativeCurrentExecutionFilePath.TrimEnd('/');
                string page = (path == "~" ? "~/Default" : path) + ".aspx";
                if (VirtualPathUtility.GetExtension(path) != string.Empty || !HostingEnvironment.VirtualPathProvider.FileExists(page))
                {
                    return null;
                }
                return new RouteData(this, new PageRouteHandler(page, false));
            }

            public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
            {
                return null;
            }
        }

        private class SwitchViewRouteHandler : IRouteHandler, IHttpHandler
        {
            public IHttpHandler GetHttpHandler(RequestContext requestContext)
            {
                return this;
            }

            public bool IsReusable => true;

            public void ProcessRequest(HttpContext context)
            {
                string view = (string)context.Request.RequestContext.RouteData.Values["view"];
                context.Response.Cookies.Add(new HttpCookie(ViewCookie, view) { Path = "/" });
                string returnUrl = context.Request.QueryString["ReturnUrl"];
                context.Response.Redirect(string.IsNullOrEmpty(returnUrl) || !returnUrl.StartsWith("/") ? "~/" : returnUrl);
            }
        }
    }
}

namespace Microsoft.AspNet.FriendlyUrls.Resolvers
{
    public static class WebFormsFriendlyUrlResolver
    {
        public static bool IsMobileView(HttpContextBase httpContext)
        {
            HttpCookie view = httpContext.Request.Cookies[RouteCollectionExtensions.ViewCookie];
            if (view != null)
            {
                return string.Equals(view.Value, "Mobile", StringComparison.OrdinalIgnoreCase);
            }
            return httpContext.Request.Browser.IsMobileDevice;
        }
    }
}
