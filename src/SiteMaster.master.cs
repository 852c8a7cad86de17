using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using System.Security.Principal;

namespace CyvoVia
{
    public class SiteMaster : MasterPage
    {
        protected System.Web.UI.HtmlControls.HtmlAnchor MenuConfig;
        protected System.Web.UI.HtmlControls.HtmlAnchor MenuLog;
        protected System.Web.UI.HtmlControls.HtmlAnchor MenuAU;
        protected Image ImageLogo;
        protected ContentPlaceHolder MainContent;
        protected HyperLink HyperLinkVersion;
        protected Label LabelVersion;

        protected void Page_Load(object sender, EventArgs e)
        {
            string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            string copyright = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
            LabelVersion.Text = "Version " + version + " - " + copyright;
            HyperLinkVersion.NavigateUrl = DB.GetConfigParameter("Application", "Version Link");
            // The logo starts hidden and is shown only when Resources\logo.jpg exists under the
            // application's physical root; a failure while checking is logged and leaves it
            // hidden.
            ImageLogo.Visible = false;
            try {
                if (new System.IO.FileInfo(HttpContext.Current.Request.PhysicalApplicationPath + "Resources\\logo.jpg").Exists == true) {
                    ImageLogo.Visible = true;
                    ImageLogo.ImageUrl = "~/Resources/logo.jpg";
                }
            } catch (Exception ex) {
                DB.ErrorHandler(ex, "", "Logo", "");
            }

            // The cast needs the request user to be a WindowsIdentity; any other identity type
            // makes it throw InvalidCastException.
            WindowsPrincipal wp = new WindowsPrincipal((WindowsIdentity)Page.User.Identity);
            // This code only ever turns the three menus on, so for other users they keep whatever
            // visibility they had before Page_Load.
            if (wp.IsInRole(WindowsBuiltInRole.Administrator)) {
                MenuConfig.Visible = true;
                MenuLog.Visible = true;
                MenuAU.Visible = true;
            }


        }
    }
}
