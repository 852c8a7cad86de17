/*
 * Answers with a downloadable OpenSearch description that points a search client at Search.aspx on
 * the current host. GodMode=enabled and the tag query value are copied into the template's query
 * string. Unless GodMode is set, the tag's friendly name and description are looked up in the
 * NamedTags table. The document is written as an escaped text string with an attachment header
 * whose file name joins a configured prefix with the tag.
 */
using System;
using System.Xml;
using System.Data.Common;
using System.Web;
using System.Security;

namespace CyvoVia
{
    public partial class Provider : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // This returns the OpenSearch XML Provider Feed
            XmlDocument myXML = new XmlDocument();

            //Create Root Element - OpenSearchDescription with namespaces
            XmlElement OpenSearchDescription = myXML.CreateElement("OpenSearchDescription");
            myXML.AppendChild(OpenSearchDescription);
            OpenSearchDescription.SetAttribute("xmlns", "http://a9.com/-/spec/opensearch/1.1/");
            OpenSearchDescription.SetAttribute("xmlns:ms-ose", "http://schemas.microsoft.com/opensearchext/2009/");

            //Create  Element: ShortName
            XmlElement ShortName = myXML.CreateElement("ShortName");
            OpenSearchDescription.AppendChild(ShortName);      
            ShortName.InnerText = "IT - Search - X";         
            
             //Create  Element: Description
             XmlElement Description = myXML.CreateElement("Description");
            OpenSearchDescription.AppendChild(Description);
            Description.InnerText = "IT - Search - X";

            //Create  Element: Tags
            XmlElement Tags = myXML.CreateElement("Tags");
            OpenSearchDescription.AppendChild(Tags);
            Tags.InnerText = "IT - Search - X";

            bool isGodmode = false;
            string suburi = string.Empty;
            // Only the exact value enabled switches it on; the template then carries
            // GodMode=IsGodMode, the value GetThisRequest checks for.
            if (Request.QueryString["GodMode"] != null && Request.QueryString["GodMode"] == "enabled")
            {
                isGodmode = true;
                suburi = "GodMode=IsGodMode&";
            }

            string thistag = string.Empty;
            if (Request.QueryString["tag"] != null)
            {
                thistag = Request.QueryString["tag"];
                // URL-encoded so a tag containing & or spaces cannot break the template's query
                // string.
                suburi = suburi + "tag=" + HttpUtility.UrlEncode(Request.QueryString["tag"]) + "&";
            }

            //Create  Element: Url
            XmlElement Url = myXML.CreateElement("Url");
            OpenSearchDescription.AppendChild(Url);
            Url.SetAttribute("type", "application/rss+xml");
            Url.SetAttribute("template", Request.Url.Scheme + "://" + Request.Url.Authority + "/Search.aspx?" + suburi + "searchTerms={searchTerms}&count=1&startIndex={startIndex}");
            Url.InnerText = "";

            //Create  Element: ms-ose:MaximumResultCount
            XmlElement MaximumResultCount = myXML.CreateElement("ms-ose:MaximumResultCount", "https://schemas.microsoft.com/opensearchext/2009/");
            OpenSearchDescription.AppendChild(MaximumResultCount);
            MaximumResultCount.InnerText = "9999";

            //Proceed with getting tag from DB.
            string shortname = DB.GetConfigParameter("Search Provider", "Prefix");
            string strdescription = "";
            string strFilename = DB.GetConfigParameter("Filename", "Prefix");
            // COLLATE NOCASE matches the tag regardless of case, and only the first row is used.
            // Without a matching row, shortname keeps only the prefix, the file name gets no tag
            // and the description stays empty.
            if (isGodmode == false)
            {
                using (var conn = DB.GetSQLiteConnection())
                {
                    conn.Open();
                    using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand
                        ("SELECT FriendlyName,Description FROM NamedTags WHERE Tag = @tag COLLATE NOCASE", conn))
                    {
                        cmd.Parameters.AddWithValue("@tag", thistag);
                        using (System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                shortname = shortname + reader["FriendlyName"].ToString();
                                strFilename = strFilename + thistag;
                                strdescription=reader["Description"].ToString();
                                break;
                            }
                        }
                    }

                    conn.Close();
                }
            }
            else
            {
                shortname = shortname + "God Mode";
                strFilename = strFilename + "GodMode";
                strdescription = "Unrestricted search results over all available targets without ACL checks";
            }
            // Backslashes and colons are removed so the tag cannot put path characters into the
            // attachment name.
            strFilename = strFilename.Replace("\\", "");
            strFilename = strFilename.Replace(":", "");


            string strData = "<OpenSearchDescription xmlns=\"http://a9.com/-/spec/opensearch/1.1/\" xmlns:ms-ose=\"http://schemas.microsoft.com/opensearchext/2009/\">";
            // SecurityElement.Escape replaces <, >, &, quotes and apostrophes, so database text
            // cannot break the XML.
            strData = strData + "\n\r<ShortName>" + SecurityElement.Escape(shortname) + "</ShortName>";
            strData = strData + "\n\r    <Description>" + SecurityElement.Escape(strdescription) + "</Description>";
            strData = strData + "\n\r    <Tags>" + SecurityElement.Escape(thistag) + "</Tags>";
            // Ampersands must be written as &amp; inside the attribute; the client fills the
            // {searchTerms} and {startIndex} placeholders.
            strData = strData + "\n\r    <Url type=\"application/rss+xml\" template=\"" + Request.Url.Scheme + "://" + Request.Url.Authority + "/Search.aspx?" + suburi.Replace("&", "&amp;") + "searchTerms={searchTerms}&amp;count=1&amp;startIndex={startIndex}\"></Url>";
            strData = strData + "\n\r    <ms-ose:MaximumResultCount>9999</ms-ose:MaximumResultCount>";

            strData = strData + "\n\r</OpenSearchDescription>";


            Response.Clear();
            Response.CacheControl = "no-cache";
            // The attachment disposition with an .osdx name makes the browser offer the file for
            // download rather than display it.
            Response.AddHeader("content-disposition", "attachment;filename=" + strFilename + ".osdx");
            Response.ContentType = "application/octet-stream";
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Expires = -1;
            Response.Cache.SetAllowResponseInBrowserHistory(true);

            Response.Write(strData);
            Response.End();
        }
    }
}
