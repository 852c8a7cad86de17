/*
 * Declares the content placeholders and form of the mobile master page; its Page_Load does
 * nothing, so the page only hosts content.
 */
using System;

namespace CyvoVia {
    public class Site_Mobile : System.Web.UI.MasterPage
    {
        protected System.Web.UI.WebControls.ContentPlaceHolder HeadContent;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.WebControls.ContentPlaceHolder FeaturedContent;
        protected System.Web.UI.WebControls.ContentPlaceHolder MainContent;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
