namespace CyvoVia
{
    public partial class PRTGMonitoring
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
