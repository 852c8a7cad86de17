/*
 * Works out whether the request is shown in the mobile or desktop view, names the other one, and
 * builds a URL on the FriendlyUrls switch route that carries the current address so the user comes
 * back to the same page.
 */
using Microsoft.AspNet.FriendlyUrls.Resolvers;
using System;
using System.Web;
using System.Web.Routing;
using System.Web.UI;


namespace CyvoVia {
    public partial class ViewSwitcher : UserControl
    {
        protected string CurrentView { get; private set; }
        protected string AlternateView { get; private set; }
        protected string SwitchUrl { get; private set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The resolver decides from the current request context whether the mobile view is
            // being shown.
            bool isMobile = WebFormsFriendlyUrlResolver.IsMobileView(new HttpContextWrapper(Context));
            CurrentView = isMobile ? "Mobile" : "Desktop";
            AlternateView = isMobile ? "Desktop" : "Mobile";

            const string switchViewRouteName = "AspNet.FriendlyUrls.SwitchView";

            if (RouteTable.Routes[switchViewRouteName] != null)
            {
                // The route gets the alternate view name; the raw URL is encoded whole, so
                // /Default?x=1 becomes ReturnUrl=%2fDefault%3fx%3d1.
                string switchViewUrl = GetRouteUrl(switchViewRouteName, new { view = AlternateView, __FriendlyUrls_SwitchViews = true });
                switchViewUrl += "?ReturnUrl=" + HttpUtility.UrlEncode(Request.RawUrl);
                SwitchUrl = switchViewUrl;
            }
            else
            {
                // Hide the Switcher if the route is not registered
                this.Visible = false;
            }
        }
    }
}
