/*
 * Builds the start page's list of search providers, one for each tag found in the ServerShares
 * table. It creates or updates the database, splits the comma-separated Tags values into a sorted
 * set of distinct tags, and looks each one up in NamedTags to get a friendly name, a description
 * and the AD groups allowed to see it. Tags the user may see become ProviderEntry items, with an
 * extra GodMode entry for administrators; named entries are bound to the grid before unnamed ones.
 * Each grid row is then turned into a link to Provider.aspx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Security.Principal;
using System.Data.SQLite;

namespace CyvoVia
{
    public partial class _Default : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on every request so the tables and default settings exist before any query
            // below.
            DB.InitializeDatabase();

            string myDomain = string.Empty;
            if (User.Identity.Name.Contains(@"\"))
            {
                myDomain = User.Identity.Name.Split('\\')[0];
            }




            LabelTitle.Text = DB.GetConfigParameter("Application", "Title");
            Title = DB.GetConfigParameter("Application", "Title");

            List<string> strTags = new List<string>();
            using (var conn = DB.GetSQLiteConnection())
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(@"SELECT Tags FROM ServerShares GROUP BY Tags ORDER BY Tags", conn))
                {
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            if (rdr["Tags"].ToString().Trim().Length > 0)
                            {
                                // Splits each distinct Tags value on commas and trims the parts;
                                // for example "A, B" and "B,C" give A, B and C once each, with
                                // matching case-sensitive.
                                foreach (string t in rdr["Tags"].ToString().Trim().Split(','))
                                {
                                    if (t.Trim().Length > 0)
                                    {
                                        if (!strTags.Contains(t.Trim()))
                                        {
                                            strTags.Add(t.Trim());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                conn.Close();
            }


            DataTable myTable = new DataTable();
            myTable.Columns.Add("Search Provider", typeof(string));
            myTable.Columns.Add("Description", typeof(string));
            myTable.Columns.Add("Named Tag", typeof(string));
            myTable.Columns.Add("Tag", typeof(string));

            List<ProviderEntry> colProviderItems = new List<ProviderEntry>();

            // The cast requires a Windows identity, so the page depends on Windows authentication.
            WindowsPrincipal principal = new WindowsPrincipal((WindowsIdentity)User.Identity);
            
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                    colProviderItems.Add(new ProviderEntry
                    {
                        Named = true,
                        NameOrTag = @"GodMode",
                        Desc = @"all results - no access rights checks",
                        Tag = @"GodMode",
                        HTMLcode = @"<a href='/Provider.aspx?GodMode=enabled'>Search Provider - GodMode - all results - no access rights checks</a>",
                    });
            }




            using (var conn = DB.GetSQLiteConnection())
            {
                conn.Open();
                foreach (string t in strTags.OrderBy(x => x).ToList())
                {
                    string Name = t;
                    string ADgroup = string.Empty;
                    string Desc = string.Empty;

                    bool isOK = true;

                    // The lookup ignores case, and if several NamedTags rows match, the values
                    // from the last row read are kept.
                    using (SQLiteCommand cmd = new SQLiteCommand(@"SELECT FriendlyName, ADGroupName, Description FROM NamedTags WHERE Tag = :Tag COLLATE NOCASE", conn))
                    {
                        cmd.Parameters.Add("Tag", DbType.String).Value = t;
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                Name = rdr["FriendlyName"].ToString();
                                ADgroup = rdr["ADGroupName"].ToString();
                                Desc = rdr["Description"].ToString();
                            }
                        }
                    }

                    // Administrators skip the group check. Other users see a tag with groups only
                    // if they are in at least one of the comma-separated groups, each prefixed
                    // with the user's domain, e.g. "Sales" becomes "DOMAIN\Sales".
                    if ((!principal.IsInRole(WindowsBuiltInRole.Administrator)) && (ADgroup.Length > 0))
                    {
                        try
                        {
                            foreach (string a in ADgroup.Split(',')){
                                string mydomainADgroup= a.Trim();
                                if (myDomain.Length > 0)
                                {
                                    mydomainADgroup = myDomain + @"\" + mydomainADgroup;
                                }

                                if (!principal.IsInRole(mydomainADgroup))
                                {
                                    isOK = false;
                                }
                                else
                                {
                                    isOK = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            DB.ErrorHandler(ex, @"", "ADGroup check", ADgroup);
                        }
                    }


                    if (isOK)
                    {
                        // A tag counts as named only when its friendly name differs from the tag
                        // itself; with no NamedTags row, Name keeps the tag and the entry stays
                        // unnamed.
                        if (t != Name)
                        {
                            colProviderItems.Add(new ProviderEntry
                            {
                                Named = true,
                                NameOrTag = Name,
                                Desc = Desc,
                                Tag = t,
                                HTMLcode = @"<a href='/Provider.aspx?tag=" + t + "'>Search Provider: " + Name + "</a>",
                            });
                        }
                        else
                        {
                            colProviderItems.Add(new ProviderEntry
                            {
                                NameOrTag = Name,
                                Tag = t,
                                HTMLcode = @"<a href='/Provider.aspx?tag=" + t + "'>Search Provider for tag group: " + t + "</a><br />\r\n",
                            });
                        }
                    }
                }
                conn.Close();


                // Named entries (including GodMode) come first, sorted by name, followed by the
                // unnamed tag groups, also sorted.
                foreach (ProviderEntry s in colProviderItems.Where(x => x.Named == true).OrderBy(x => x.NameOrTag))
                {
                    DataRow dr = myTable.NewRow();
                    dr[0] = s.NameOrTag;
                    dr[1] = s.Desc;
                    dr[2] = s.Named.ToString();
                    dr[3] = s.Tag;
                    myTable.Rows.Add(dr);
                }

                foreach (ProviderEntry s in colProviderItems.Where(x => x.Named == false).OrderBy(x => x.NameOrTag))
                {
                    DataRow dr = myTable.NewRow();
                    dr[0] = s.NameOrTag;
                    dr[1] = s.Desc;
                    dr[2] = s.Named.ToString();
                    dr[3] = s.Tag;
                    myTable.Rows.Add(dr);
                }

                GridView1.DataSource = myTable;
                GridView1.DataBind();


                // Cells[3] holds the tag and Cells[0] the display name. Adding the HyperLink makes
                // the cell render the link in place of its plain text.
                for (int i = 0; i < GridView1.Rows.Count; i++)
                {
                    HyperLink hl = new HyperLink();

                    // The GodMode row gets its own URL and is shown in bold red.
                    if (GridView1.Rows[i].Cells[3].Text.ToLower() == @"GodMode".ToLower())
                    {
                        hl.NavigateUrl = @"./Provider.aspx?GodMode=enabled";
                        hl.ForeColor = System.Drawing.Color.Red;
                        hl.Font.Bold = true;
                    }
                    else
                    {
                        // Cell text from the GridView is HTML-encoded, so it is decoded first and
                        // then URL-encoded for the query string.
                        hl.NavigateUrl = @"./Provider.aspx?tag=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(GridView1.Rows[i].Cells[3].Text));
                    }

                    hl.Text = GridView1.Rows[i].Cells[0].Text;
                    GridView1.Rows[i].Cells[0].Controls.Add(hl);
                }

                // Hides the third and fourth declared grid columns from users who are not
                // administrators.
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    GridView1.Columns[2].Visible = false;
                    GridView1.Columns[3].Visible = false;
                }
                


            }

        }

        /// <summary>
        /// Holds one provider row before binding; Named defaults to false, and the text fields
        /// start empty so Desc is never null.
        /// </summary>
        private class ProviderEntry
        {
            public bool Named;
            public string NameOrTag = string.Empty;
            public string Desc = string.Empty;
            public string Tag = string.Empty;
            public string HTMLcode = string.Empty;
        }
    }
}
