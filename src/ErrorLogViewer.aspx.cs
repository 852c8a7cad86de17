/*
 * Shows the newest ErrorLog rows to administrators and lets them refresh the list or clear the
 * whole log; other users see neither the grid nor the buttons.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SQLite;
using System.Security.Principal;

namespace CyvoVia
{
    public partial class ErrorLogViewer1 : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            

            LabelTitle.Text = DB.GetConfigParameter("Application", "Title") + @" - Log";
            Title = DB.GetConfigParameter("Application", "Title") + @" - Log";

            WindowsPrincipal principal = new WindowsPrincipal((WindowsIdentity)User.Identity);
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Binds only on the first load; on postbacks the button handlers rebind after
                // their work.
                if (!this.Page.IsPostBack)
                {
                    BindData();
                }
            }
            else
            {
                GridView4.Visible = false;
                ButtonErrorLogClear.Visible = false;
                ButtonRefreshErrorLog0.Visible = false;

            }



        }

        protected void BindData()
        {

            int viewLimit;
            // If ViewLimit is not a number, TryParse leaves 0, and LIMIT 0 shows no rows; the
            // default "50" gives LIMIT (1 * 50).
            int.TryParse(DB.GetConfigParameter("ErrorLog", "ViewLimit"), out viewLimit);

            GridView4.DataSource = DB.GetDS(@"SELECT * FROM ErrorLog ORDER BY CreatedDate DESC LIMIT (1 * " + viewLimit.ToString() + ")");
            GridView4.DataBind();



        }

        /// <summary>
        /// Deletes every ErrorLog row, swallowing any database error, and rebinds so the grid shows
        /// the result either way.
        /// </summary>
        protected void ButtonErrorLogClear_Click(object sender, EventArgs e)
        {
            try
            {
                using (var conn = DB.GetSQLiteConnection())
                {
                    conn.Open();

                    try
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(null, conn))
                        {

                            cmd.CommandText = @"DELETE FROM ErrorLog";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    conn.Close();



                }
            }
            catch (Exception)
            {
            }
            BindData();

        }

        /// <summary>
        /// Reloads the grid so rows logged since the last bind appear.
        /// </summary>
        protected void ButtonRefreshErrorLog_Click(object sender, EventArgs e)
        {
            BindData();


        }
    }
}
