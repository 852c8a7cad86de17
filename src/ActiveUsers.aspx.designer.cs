namespace CyvoVia
{
    public partial class ActiveUsers
    {
        protected global::System.Web.UI.WebControls.Label LabelTitle;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.WebControls.Button ButtonRefresh;
        protected global::System.Web.UI.WebControls.Button ButtonClearAll;
        protected global::System.Web.UI.WebControls.GridView GridView1;
    }
}
