/*
 * Lists the in-memory user sessions kept in the shared static Global.colCustomSessionVariables
 * collection and lets the page remove one user's entry or all of them. BindData copies that
 * collection into a new DataTable while holding a lock on the collection and binds it to
 * GridView1. Each button and row handler ends by calling BindData, so the grid shows the
 * collection as it is after the change. Page_Load binds only on the first request, because
 * postbacks rebind from their own handlers.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.UI.WebControls;

namespace CyvoVia
{
    public partial class ActiveUsers : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // The title is read through DB.GetConfigParameter on every request, postbacks
            // included, so a changed title shows on the next round trip.
            LabelTitle.Text = DB.GetConfigParameter("Application", "Title") + " - Active Users";
            this.Title = DB.GetConfigParameter("Application", "Title") + " - Active Users";

            if (!Page.IsPostBack)
            {
                BindData();
            }
        }

        /// <summary>
        /// Rebuilds the table from scratch on each call, with one row per session entry. Values
        /// from the entry's colTableAndCommand list are joined into one string per column, so a
        /// single grid cell shows one line per list item.
        /// </summary>
        protected void BindData()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Username", typeof(System.String));
            dt.Columns.Add("SessionSince", typeof(System.String));
            dt.Columns.Add("SessionIDs", typeof(System.Int32));
            dt.Columns.Add("ErrorCount", typeof(System.Int32));
            dt.Columns.Add("SourceIPs", typeof(System.String));
            dt.Columns.Add("GodMode", typeof(System.String));
            dt.Columns.Add("Tag", typeof(System.String));
            dt.Columns.Add("FirstAccessed", typeof(System.String));
            dt.Columns.Add("LastAccessed", typeof(System.String));
            dt.Columns.Add("SearchTerms", typeof(System.String));

            // The lock is on the shared collection object, so this enumeration does not overlap
            // with other code that locks the same object. A collection that changes in the middle
            // of a foreach makes the loop throw.
            lock (Global.colCustomSessionVariables)
            {
                foreach (Global.ClsCustomSessionVariables vars in Global.colCustomSessionVariables)
                {
                    DataRow dr = dt.NewRow();
                    dr["Username"] = vars.ThisUserName;
                    dr["SessionSince"] = vars.FirstAccessed.ToString();
                    // Only the number of session IDs is shown, not the IDs themselves.
                    dr["SessionIDs"] = vars.SessionIDs.Count();
                    dr["ErrorCount"] = vars.ErrorCount;

                    // If enumerating colTableAndCommand throws, the exception is dropped and the
                    // row is still added with whatever was joined up to that point.
                    try
                    {
                        foreach (Global.ClsCustomSessionVariables.TableAndCommand tc in vars.colTableAndCommand)
                        {
                            // A new cell starts as DBNull, whose ToString is empty, so the first
                            // value gets no separator. Each later value is preceded by an HTML
                            // line break, so two items give the first value, then "<br />" and
                            // CRLF, then the second value.
                            if (dr["SourceIPs"].ToString().Length > 0) { dr["SourceIPs"] = dr["SourceIPs"] + "<br />\r\n"; }
                            dr["SourceIPs"] = dr["SourceIPs"] + tc.ClientIP;

                            if (dr["GodMode"].ToString().Length > 0) { dr["GodMode"] = dr["GodMode"] + "<br />\r\n"; }
                            dr["GodMode"] = dr["GodMode"] + tc.GodMode.ToString();

                            if (dr["FirstAccessed"].ToString().Length > 0) { dr["Tag"] = dr["Tag"] + "<br />\r\n"; }
                            dr["Tag"] = dr["Tag"] + tc.Tag;

                            if (dr["FirstAccessed"].ToString().Length > 0) { dr["FirstAccessed"] = dr["FirstAccessed"] + "<br />\r\n"; }
                            dr["FirstAccessed"] = dr["FirstAccessed"] + tc.FirstAccessed.ToString();

                            if (dr["LastAccessed"].ToString().Length > 0) { dr["LastAccessed"] = dr["LastAccessed"] + "<br />\r\n"; }
                            dr["LastAccessed"] = dr["LastAccessed"] + tc.LastAccessed.ToString();

                            if (dr["SearchTerms"].ToString().Length > 0) { dr["SearchTerms"] = dr["SearchTerms"] + "<br />\r\n"; }
                            dr["SearchTerms"] = dr["SearchTerms"] + tc.SearchTerms;
                        }
                    }
                    catch (Exception) {}

                    dt.Rows.Add(dr);
                }
            }

            // The grid shows a snapshot taken inside the lock. Later changes to the collection
            // appear only on the next BindData.
            GridView1.DataSource = dt;
            GridView1.DataBind();
        }

        /// <summary>
        /// Replaces the static collection with a new empty one instead of clearing it, so every
        /// session entry is dropped at once and the grid is rebound empty.
        /// </summary>
        protected void ButtonClearAll_Click(object sender, System.EventArgs e)
        {
            try
            {
                Global.colCustomSessionVariables = new System.Collections.ObjectModel.Collection<Global.ClsCustomSessionVariables>();
            }
            catch (Exception ) {}
            BindData();
        }

        /// <summary>
        /// Only the ClearSession command changes anything. Any other command name, or any exception
        /// in the block, ends with a plain rebind.
        /// </summary>
        protected void GridView1_RowCommand(object sender, System.Web.UI.WebControls.GridViewCommandEventArgs e)
        {

            try
            {
                GridView thisGridView = (GridView)sender;

                int thisIndex = -1;
                // CommandArgument carries the row index. If that index is outside the grid's rows,
                // Rows[] throws, the catch swallows the exception, and the grid is simply rebound.
                int.TryParse(e.CommandArgument.ToString(), out thisIndex);

                GridViewRow row = thisGridView.Rows[thisIndex];

                if (e.CommandName == "ClearSession")
                {                    
                    // Cell 1 of the rendered row holds the user name, which is compared below to
                    // ThisUserName as plain text.
                    string username = row.Cells[1].Text;
                    System.Collections.ObjectModel.Collection<Global.ClsCustomSessionVariables> colRemoveSessions = new System.Collections.ObjectModel.Collection<Global.ClsCustomSessionVariables>();

                    lock (Global.colCustomSessionVariables)
                    {
                        foreach (Global.ClsCustomSessionVariables vars in Global.colCustomSessionVariables)
                        {
                            if (vars.ThisUserName == username)
                            {
                                colRemoveSessions.Add(vars);
                                // The loop stops at the first match, so one click removes one
                                // entry even if several entries share the user name.
                                break;
                            }
                        }

                        // Removal happens in a second loop because removing items from a
                        // collection while a foreach enumerates it throws.
                        foreach (Global.ClsCustomSessionVariables vars in colRemoveSessions)
                        {
                            Global.colCustomSessionVariables.Remove(vars);
                        }
                    }
                }
            }
            catch (Exception) { }

            BindData();

        }

        protected void ButtonRefresh_Click(object sender, System.EventArgs e)
        {
            BindData();
        }
    }
}
