namespace CyvoVia
{
    public partial class ErrorLogViewer1
    {
        protected global::System.Web.UI.WebControls.Label LabelTitle;

        protected global::System.Web.UI.WebControls.Panel Panel_ServerShares;

        protected global::System.Web.UI.UpdatePanel UpdatePanel7;

        protected global::System.Web.UI.WebControls.Button ButtonRefreshErrorLog0;

        protected global::System.Web.UI.WebControls.Button ButtonErrorLogClear;

        protected global::System.Web.UI.WebControls.GridView GridView4;
    }
}
