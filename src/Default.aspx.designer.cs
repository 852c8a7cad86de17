namespace CyvoVia
{
    public partial class _Default
    {
        protected global::System.Web.UI.WebControls.Label LabelTitle;

        protected global::System.Web.UI.WebControls.GridView GridView1;
    }
}
