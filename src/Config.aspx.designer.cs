namespace CyvoVia
{
    public partial class Config
    {
        protected global::System.Web.UI.WebControls.Label LabelTitle;
        protected global::System.Web.UI.WebControls.Panel Panel_ServerShares;
        protected global::System.Web.UI.UpdatePanel UpdatePanel5;
        protected global::System.Web.UI.WebControls.Table TableNewTAGs;
        protected global::System.Web.UI.WebControls.TextBox TBNew_tag;
        protected global::System.Web.UI.WebControls.TextBox TBNew_displayname;
        protected global::System.Web.UI.WebControls.TextBox TBNew_description;
        protected global::System.Web.UI.WebControls.TextBox TBNew_ADGroup;
        protected global::System.Web.UI.WebControls.Button ButtonNewTag;
        protected global::System.Web.UI.UpdatePanel UpdatePanel4;
        protected global::System.Web.UI.WebControls.GridView GridView2;
        protected global::System.Web.UI.UpdatePanel UpdatePanel6;
        protected global::System.Web.UI.WebControls.GridView GridView3;
        protected global::System.Web.UI.UpdatePanel UpdatePanel7;
        protected global::System.Web.UI.WebControls.FileUpload FileUploadLogo;
        protected global::System.Web.UI.WebControls.Button ButtonUploadLogo;
        protected global::System.Web.UI.WebControls.Label LogoStatusLabel;
        protected global::System.Web.UI.WebControls.Button ButtonDeleteLogo;
        protected global::System.Web.UI.UpdatePanel UpdatePanel8;
        protected global::System.Web.UI.UpdatePanel UpdatePanel2;
        protected global::System.Web.UI.WebControls.Table Table2;
        protected global::System.Web.UI.WebControls.TextBox TBNew_server0;
        protected global::System.Web.UI.WebControls.TextBox TBNew_share0;
        protected global::System.Web.UI.WebControls.TextBox TBNew_clientpath0;
        protected global::System.Web.UI.WebControls.TextBox TBNew_tags0;
        protected global::System.Web.UI.WebControls.Button ButtonAddNewShare1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.WebControls.GridView GridView1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel3;
        protected global::System.Web.UI.WebControls.Button ButtonValidate;
        protected global::System.Web.UI.WebControls.Label LabelValidation;
    }
}
