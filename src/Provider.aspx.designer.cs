namespace CyvoVia
{
    public partial class Provider
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
