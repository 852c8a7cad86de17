/*
 * Configuration page that edits three SQLite tables, ServerShares, NamedTags and Config, through
 * GridView1, GridView2 and GridView3, and manages a logo stored as Resources\logo.jpg under the
 * application folder. BindData runs the three SELECTs and binds their results to the grids. Each
 * insert, edit, cancel, update and delete handler changes either the database or a grid's
 * EditIndex and then calls BindData, so the grids show the new state. Every write opens its own
 * connection from DB.GetSQLiteConnection, uses named parameters, and takes the row Id from cell 1
 * of the grid row.
 */
using System;
using System.Data;
using System.Web.UI.WebControls;

namespace CyvoVia
{
    public partial class Config : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            LabelTitle.Text = DB.GetConfigParameter("Application", "Title") + " - Config";
            this.Title = DB.GetConfigParameter("Application", "Title") + " - Config";

            // The user's Windows identity is wrapped in a WindowsPrincipal to check membership in
            // the built-in Administrators role. This check runs on every request, postbacks
            // included.
            if (new System.Security.Principal.WindowsPrincipal((System.Security.Principal.WindowsIdentity)User.Identity).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
            {
                if (!Page.IsPostBack)
                {
                    BindData();
                    // This text is set only on the first load; ButtonValidate_Click replaces it
                    // with the validation result.
                    LabelValidation.Text = "Please wait till you see the validation results after clicking the button, this can take several seconds.";
                    // The upload status label stays hidden until an upload attempt makes it
                    // visible.
                    LogoStatusLabel.Visible = false;
                }
            }
            else
            {
                // For users outside the Administrators role, the panel is hidden and this path
                // binds no data.
                Panel_ServerShares.Visible = false;
            }

        }


        /// <summary>
        /// Rebinds all three grids every time. A change to one grid therefore also refreshes the
        /// other two, and any EditIndex set just before the call takes effect in the new render.
        /// </summary>
        protected void BindData()
        {
            String strSql = "SELECT * FROM ServerShares ORDER BY ServerName, ShareName";
            GridView1.DataSource = DB.GetDS(strSql);
            GridView1.DataBind();

            strSql = "SELECT * FROM NamedTags ORDER BY Tag";
            GridView2.DataSource = DB.GetDS(strSql);
            GridView2.DataBind();

            strSql = "SELECT * FROM Config ORDER BY Parameter,SubParameter";
            GridView3.DataSource = DB.GetDS(strSql);
            GridView3.DataBind();
        }

        /// <summary>
        /// Inserts a NamedTags row from the four text boxes; an empty box is stored as an empty
        /// string. The boxes are then cleared for the next entry, and BindData shows the new row.
        /// </summary>
        protected void ButtonAddNewTag_Click(object sender, EventArgs e)
        {
            // The using blocks dispose the command and the connection even if ExecuteNonQuery
            // throws. The explicit Close is reached only on success.
            using (System.Data.SQLite.SQLiteConnection cnn = DB.GetSQLiteConnection())
            {
                cnn.Open();
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(cnn))
                {
                    cmd.CommandText = "INSERT INTO NamedTags (Tag,FriendlyName,Description,ADGroupName) VALUES ( :tag , :friendlyname , :description , :adgroupname )";
                    cmd.Parameters.Add("tag", DbType.String).Value = TBNew_tag.Text;
                    cmd.Parameters.Add("friendlyname", DbType.String).Value = TBNew_displayname.Text;
                    cmd.Parameters.Add("description", DbType.String).Value = TBNew_description.Text;
                    cmd.Parameters.Add("adgroupname", DbType.String).Value = TBNew_ADGroup.Text;
                    cmd.ExecuteNonQuery();
                }
                cnn.Close();
            }
            TBNew_tag.Text = "";
            TBNew_displayname.Text = "";
            TBNew_description.Text = "";
            TBNew_ADGroup.Text = "";
            BindData();
        }

        /// <summary>
        /// Follows the same flow as ButtonAddNewTag_Click, but writes to ServerShares from the
        /// TBNew_*0 boxes.
        /// </summary>
        protected void ButtonAddNewShare_Click(object sender, EventArgs e)
        {
            using (System.Data.SQLite.SQLiteConnection cnn = DB.GetSQLiteConnection())
            {
                cnn.Open();
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(cnn))
                {
                    cmd.CommandText = "INSERT INTO ServerShares (ServerName,ShareName,ClientPath,Tags) VALUES ( :servername , :sharename , :clientpath , :tags )";
                    cmd.Parameters.Add("servername", DbType.String).Value = TBNew_server0.Text;
                    cmd.Parameters.Add("sharename", DbType.String).Value = TBNew_share0.Text;
                    cmd.Parameters.Add("clientpath", DbType.String).Value = TBNew_clientpath0.Text;
                    cmd.Parameters.Add("tags", DbType.String).Value = TBNew_tags0.Text;
                    cmd.ExecuteNonQuery();
                }
                cnn.Close();
            }
            TBNew_server0.Text = "";
            TBNew_share0.Text = "";
            TBNew_clientpath0.Text = "";
            TBNew_tags0.Text = "";
            BindData();
        }

        /// <summary>
        /// Setting EditIndex alone changes nothing visible. The rebind is what renders that row
        /// with edit controls.
        /// </summary>
        protected void GridView1_RowEditing(object sender, System.Web.UI.WebControls.GridViewEditEventArgs e)
        {
            GridView1.EditIndex = e.NewEditIndex;
            BindData();
        }

        protected void GridView1_RowCancelingEdit(object sender, System.Web.UI.WebControls.GridViewCancelEditEventArgs e)
        {
            // An EditIndex of -1 means no row is in edit mode.
            GridView1.EditIndex = -1;
            BindData();
        }
        /// <summary>
        /// Reads the edited row by position. Cell 1 holds the Id as text, and in edit mode cells 2
        /// to 5 each hold a TextBox as their first control. The Id text is passed to an Int32
        /// parameter used in the WHERE clause.
        /// </summary>
        protected void GridView1_RowUpdating(object sender, System.Web.UI.WebControls.GridViewUpdateEventArgs e)
        {
            GridViewRow row = GridView1.Rows[e.RowIndex];
            using (System.Data.SQLite.SQLiteConnection cnn = DB.GetSQLiteConnection())
            {
                cnn.Open();
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(cnn))
                {
                    cmd.CommandText = "UPDATE ServerShares SET ServerName = :servername , ShareName = :sharename , ClientPath = :clientpath , Tags = :tags WHERE Id = :id";
                    cmd.Parameters.Add("id", DbType.Int32).Value = row.Cells[1].Text;
                    cmd.Parameters.Add("servername", DbType.String).Value = ((System.Web.UI.WebControls.TextBox)row.Cells[2].Controls[0]).Text;
                    cmd.Parameters.Add("sharename", DbType.String).Value = ((System.Web.UI.WebControls.TextBox)row.Cells[3].Controls[0]).Text;
                    cmd.Parameters.Add("clientpath", DbType.String).Value = ((System.Web.UI.WebControls.TextBox)row.Cells[4].Controls[0]).Text;
                    cmd.Parameters.Add("tags", DbType.String).Value = ((System.Web.UI.WebControls.TextBox)row.Cells[5].Controls[0]).Text;
                    cmd.ExecuteNonQuery();
                }
                cnn.Close();
            }
            // Leaving edit mode before the rebind shows the row read-only with the saved values.
            GridView1.EditIndex = -1;
            BindData();
        }

        /// <summary>
        /// Deletes by the Id read from cell 1 of the clicked row. EditIndex is reset so that no row
        /// stays in edit mode once the remaining rows move up.
        /// </summary>
        protected void GridView1_RowDeleting(object sender, System.Web.UI.WebControls.GridViewDeleteEventArgs e)
        {
            GridViewRow row = GridView1.Rows[e.RowIndex];
            using (System.Data.SQLite.SQLiteConnection cnn = DB.GetSQLiteConnection())
            {
                cnn.Open();
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(cnn))
                {
                    cmd.CommandText = "DELETE FROM ServerShares WHERE Id = :id";
                    cmd.Parameters.Add("id", DbType.Int32).Value = row.Cells[1].Text;
                    cmd.ExecuteNonQuery();
                }
                cnn.Close();
            }
            GridView1.EditIndex = -1;
            BindData();
        }

        protected void GridView1_Sorting(object sender, System.Web.UI.WebControls.GridViewSortEventArgs e)
        {
        }

        /// <summary>
        /// Validation.Validate returns text that replaces the instructions set on first load. The
        /// postback does not complete until the call returns.
        /// </summary>
        protected void ButtonValidate_Click(object sender, EventArgs e)
        {
            LabelValidation.Text = Validation.Validate();
        }

        /// <summary>
        /// Uses the same pattern as GridView1_RowUpdating, for NamedTags: the Id comes from cell 1,
        /// and Tag, FriendlyName, Description and ADGroupName come from the TextBoxes in cells 2 to
        /// 5.
        /// </summary>
        protected void GridView2_RowUpdating(object sender, System.Web.UI.WebControls.GridViewUpdateEventArgs e)
        {
            GridViewRow row = GridView2.Rows[e.RowIndex];
            using (System.Data.SQLite.SQLiteConnection cnn = DB.GetSQLiteConnection())
            {
                cnn.Open();
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(cnn))
                {
                    cmd.CommandText = "UPDATE NamedTags SET Tag = :tag , FriendlyName = :friendlyname , Description = :description, ADGroupName = :adgroupname WHERE Id = :id";
                    cmd.Parameters.Add("id", DbType.Int32).Value = row.Cells[1].Text;
                    cmd.Parameters.Add("tag", DbType.String).Value = ((System.Web.UI.WebControls.TextBox)row.Cells[2].Controls[0]).Text;
                    cmd.Parameters.Add("friendlyname", DbType.String).Value = ((System.Web.UI.WebControls.TextBox)row.Cells[3].Controls[0]).Text;
                    cmd.Parameters.Add("description", DbType.String).Value = ((System.Web.UI.WebControls.TextBox)row.Cells[4].Controls[0]).Text;
                    cmd.Parameters.Add("adgroupname", DbType.String).Value = ((System.Web.UI.WebControls.TextBox)row.Cells[5].Controls[0]).Text;
                    cmd.ExecuteNonQuery();
                }
                cnn.Close();
            }
            GridView2.EditIndex = -1;
            BindData();
        }

        /// <summary>
        /// The edit, cancel and delete handlers for GridView2 mirror those of GridView1 against the
        /// NamedTags table.
        /// </summary>
        protected void GridView2_RowEditing(object sender, System.Web.UI.WebControls.GridViewEditEventArgs e)
        {
            GridView2.EditIndex = e.NewEditIndex;
            BindData();
        }

        protected void GridView2_RowCancelingEdit(object sender, System.Web.UI.WebControls.GridViewCancelEditEventArgs e)
        {
            GridView2.EditIndex = -1;
            BindData();
        }

        protected void GridView2_RowDeleting(object sender, System.Web.UI.WebControls.GridViewDeleteEventArgs e)
        {
            GridViewRow row = GridView2.Rows[e.RowIndex];
            using (System.Data.SQLite.SQLiteConnection cnn = DB.GetSQLiteConnection())
            {
                cnn.Open();
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(cnn))
                {
                    cmd.CommandText = "DELETE FROM NamedTags WHERE Id = :id";
                    cmd.Parameters.Add("id", DbType.Int32).Value = row.Cells[1].Text;
                    cmd.ExecuteNonQuery();
                }
                cnn.Close();
            }
            GridView2.EditIndex = -1;
            BindData();
        }

        protected void GridView3_RowEditing(object sender, System.Web.UI.WebControls.GridViewEditEventArgs e)
        {
            GridView3.EditIndex = e.NewEditIndex;
            BindData();
        }

        protected void GridView3_RowCancelingEdit(object sender, System.Web.UI.WebControls.GridViewCancelEditEventArgs e)
        {
            GridView3.EditIndex = -1;
            BindData();
        }

        /// <summary>
        /// Only the value column is written, read from the TextBox in cell 4. Parameter and
        /// SubParameter, shown in earlier cells, are not changed here.
        /// </summary>
        protected void GridView3_RowUpdating(object sender, System.Web.UI.WebControls.GridViewUpdateEventArgs e)
        {
            GridViewRow row = GridView3.Rows[e.RowIndex];
            using (System.Data.SQLite.SQLiteConnection cnn = DB.GetSQLiteConnection())
            {
                cnn.Open();
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(cnn))
                {
                    cmd.CommandText = "UPDATE Config SET value = :value WHERE Id = :id";
                    cmd.Parameters.Add("id", DbType.Int32).Value = row.Cells[1].Text;
                    cmd.Parameters.Add("value", DbType.String).Value = ((System.Web.UI.WebControls.TextBox)row.Cells[4].Controls[0]).Text;
                    cmd.ExecuteNonQuery();
                }
                cnn.Close();
            }
            GridView3.EditIndex = -1;
            BindData();
        }

        /// <summary>
        /// Checks the chosen file, replaces Resources\logo.jpg and reloads the page. Each failure
        /// is reported in LogoStatusLabel, and nothing happens if no file was chosen.
        /// </summary>
        protected void ButtonUploadLogo_Click(object sender, EventArgs e)
        {
            // Upload logo
            if (FileUploadLogo.HasFile)
            {
                // Update status label
                LogoStatusLabel.Visible = true;

                // Any exception from the checks, the directory and file operations, or the
                // redirect lands in the catch below, which shows its message.
                try
                {
                    // Is it a JPEG?
                    if (FileUploadLogo.PostedFile.ContentType == "image/jpeg")
                    {
                        // Is it less than 1 MB?
                        if (FileUploadLogo.PostedFile.ContentLength < 1000000)
                        {
                            // Create the directory if it doesn't exist
                            System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(System.Web.HttpContext.Current.Request.PhysicalApplicationPath + "Resources");
                            if (d.Exists == false) { d.Create(); }
                            // Delete any existing file
                            System.IO.FileInfo fi = new System.IO.FileInfo(System.Web.HttpContext.Current.Request.PhysicalApplicationPath + @"Resources\logo.jpg");
                            if (fi.Exists == true) { fi.Delete(); }
                            // Wrtie the file to disk
                            FileUploadLogo.SaveAs(System.Web.HttpContext.Current.Request.PhysicalApplicationPath + @"Resources\logo.jpg");
                            LogoStatusLabel.Text = "Upload status: File uploaded!";
                            ClientScript.RegisterOnSubmitStatement(this.GetType(), "ConfirmSubmit", "alert('Upload finished - reloading page!')");
                            // Redirecting to the same URL makes the browser request the page
                            // again, so it shows the newly saved logo.
                            Response.Redirect(Request.RawUrl);
                        }
                        else
                        {
                            // The limit is strict and counted in decimal bytes: 999,999 bytes
                            // passes, while 1,000,000 bytes ends here.
                            LogoStatusLabel.Text = "Upload status: The file has to be less than 1 MB!";
                        }
                    }
                    else
                    {
                        // The type checked is the ContentType sent with the posted file. Any value
                        // other than image/jpeg ends here.
                        LogoStatusLabel.Text = "Upload status: Only JPEG files are accepted!";
                    }
                }
                catch (Exception ex)
                {
                    LogoStatusLabel.Text = "Upload status: The file could not be uploaded. The following error occured: " + ex.Message;
                    // Exceptions with this HResult only appear in the label. All others are passed
                    // to DB.ErrorHandler with the uploaded file name stripped of any directory
                    // part.
                    if (ex.HResult != -2146233040)
                    {
                        DB.ErrorHandler(ex, "", "FileUpload", System.IO.Path.GetFileName(FileUploadLogo.FileName));
                    }
                }
            }
        }

        /// <summary>
        /// Deletes Resources\logo.jpg and reloads the page. If no file exists, nothing is deleted
        /// and there is no redirect, so the page stays as it is.
        /// </summary>
        protected void ButtonDeleteLogo_Click(object sender, EventArgs e)
        {
            try
            {
                // Delete any existing file
                System.IO.FileInfo fi = new System.IO.FileInfo(System.Web.HttpContext.Current.Request.PhysicalApplicationPath + @"Resources\logo.jpg");
                if (fi.Exists == true)
                {
                    fi.Delete();
                    Response.Redirect(Request.RawUrl);
                }
            }
            catch (Exception ex)
            {
                // Uses the same HResult filter as the upload handler. Other errors go to
                // DB.ErrorHandler, and this handler shows the user no message.
                if (ex.HResult != -2146233040)
                {
                    DB.ErrorHandler(ex, "", "Logo delete" , "");
                }
            }
        }
    }
}
