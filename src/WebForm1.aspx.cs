/*
 * Answers a search request with an RSS 2.0 XML feed built from Windows Search index queries
 * against network shares listed in a SQLite table. Page_Load sets no-cache XML headers and writes
 * the document from GetXmlToShow. GetXmlToShow reads the query string (searchTerms, tag, count,
 * startIndex, GodMode) and loads the share rows. For each share it checks first-level folder
 * access, turns operators such as datemodified:, size:, type:, name:, folderpath: and tags: into
 * SQL criteria, and runs one OLE DB query. GetDataTable caches each result table in the session's
 * colTableAndCommand for about a minute, so the next page reuses the rows left over from the
 * previous one. The paging position is kept in the session's ThisRequest object between requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.IO;
using System.Data.SQLite;

namespace CyvoVia
{
    public partial class WebForm1 : System.Web.UI.Page
    {
        /// <summary>
        /// Shared SearchChecks instance, created once per page instance. It does the per-folder and
        /// per-file HasReadAccess checks and the AlreadyInOutput test that stops an item URL from
        /// being emitted twice.
        /// </summary>
        SearchChecks clsChecks = new SearchChecks();

        /// <summary>
        /// Returns FileInfo.DirectoryName for the given path, so "\\fs1\docs\a.txt" gives
        /// "\\fs1\docs". If FileInfo throws, for example on characters illegal in a path, the
        /// exception is swallowed and the input string is returned unchanged.
        /// </summary>
        private string GetPathFromURL(string URL)
        {
            string tRt = URL;
            try
            {
                FileInfo fi = new FileInfo(URL);
                tRt = fi.DirectoryName;
            }
            catch(Exception)
            {
            }

            return tRt;
        }

        /// <summary>
        /// Returns the rows for cmd, reusing a cached table from this session when possible. A
        /// cached entry is reused only if it is at most 60 seconds old and matches the client IP,
        /// search terms, tag, GodMode flag and command text. Its stored StartIndex must also equal
        /// the requested index or the one before it. On a miss the command runs and the new table
        /// is cached. The returned table is the cached object itself, so rows the caller deletes
        /// stay deleted for the next request.
        /// </summary>
        private DataTable GetDataTable(OleDbCommand cmd, string ServerName)
        {
            // Default result. If an exception escapes before the query runs, the caller gets this
            // empty table.
            DataTable dt = new DataTable();
            bool ThisRequestCanBeUsed = false;
            string SearchTerms = string.Empty;
            string Tag = string.Empty;
            int StartIndex = 0;
            bool GodMode = false;
            
            // These four query values form the cache key and must be read exactly as GetXmlToShow
            // reads them. Otherwise entries stored for one page would never match the next page.
            if (Request.QueryString["searchTerms"] != null)
            {
                SearchTerms = Request.QueryString["searchTerms"];
            }
            if (Request.QueryString["tag"] != null)
            {
                Tag = Request.QueryString["tag"];
            }
            if (Request.QueryString["GodMode"] != null)
            {
                // Only the exact value "IsGodMode" turns the flag on; any other value, or none,
                // leaves it false.
                if (Request.QueryString["GodMode"] == "IsGodMode")
                {
                    GodMode = true;
                }
            }
            if (Request.QueryString["startIndex"] != null)
            {
                // A missing or non-numeric startIndex leaves StartIndex at 0, because TryParse
                // writes 0 on failure.
                Int32.TryParse(Request.QueryString["startIndex"], out StartIndex);
            }

            // Entries to drop are collected here and removed after the loop. Removing from a
            // collection while a foreach enumerates it makes the enumerator throw.
            Collection<Global.ClsCustomSessionVariables.TableAndCommand> ToRemove = new Collection<Global.ClsCustomSessionVariables.TableAndCommand>();

            try
            {
                try
                {
                    foreach (Global.ClsCustomSessionVariables.TableAndCommand TaC in Global.GetMySessionVariables(Session.SessionID).colTableAndCommand)
                    {
                        try
                        {
                            // Expiry applies to every entry in this session's collection, whatever
                            // its key, so a stale entry is dropped even while a different search
                            // is running.
                            if ((DateTime.Now - TaC.LastAccessed).TotalSeconds > 60)
                            {
                                ToRemove.Add(TaC);
                            }
                            else
                            {
                                // Each condition in this chain narrows to entries for the same
                                // client and the same search. An entry that fails any of these
                                // checks is kept as long as it is not stale.
                                if (TaC.ClientIP == Request.UserHostAddress)
                                {
                                    if (TaC.SearchTerms == SearchTerms)
                                    {
                                        if (TaC.Tag == Tag)
                                        {
                                            if (TaC.GodMode == GodMode)
                                            {
                                                // Accepts a repeat of the same page or the step to
                                                // the next one. For example, an entry stored at
                                                // index 3 matches a request for 3 or 4 but not for
                                                // 5.
                                                if ((TaC.StartIndex == StartIndex) || (TaC.StartIndex == (StartIndex - 1)))
                                                {
                                                    // Same key but different SQL, for example the query
                                                    // built for another share: the entry is dropped
                                                    // rather than reused.
                                                    if (cmd.CommandText == TaC.CurrentOLECmd.CommandText)
                                                    {
                                                        // A cached table with no rows is discarded so the
                                                        // query is run again instead of returning nothing
                                                        // from the cache.
                                                        if (TaC.CurrentDataTable.Rows.Count > 0)
                                                        {
                                                            dt = TaC.CurrentDataTable;
                                                            ThisRequestCanBeUsed = true;
                                                            // Refreshing the timestamp and moving StartIndex
                                                            // forward keeps the entry alive and lets the
                                                            // following page (index + 1) match it too.
                                                            TaC.LastAccessed = DateTime.Now;
                                                            TaC.StartIndex = StartIndex;
                                                            // Stops at the first hit. Entries after it are not
                                                            // checked for expiry on this call.
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            ToRemove.Add(TaC);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        ToRemove.Add(TaC);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception while comparing an entry, such as a null CurrentOLECmd
                            // or CurrentDataTable, logs it and drops that entry.
                            DB.ErrorHandler(ex, "", "process S.TaC.inner", "");
                            ToRemove.Add(TaC);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DB.ErrorHandler(ex, "", "process S.TaC", "");
                }

                try
                {
                    foreach (Global.ClsCustomSessionVariables.TableAndCommand TaC in ToRemove)
                    {
                        // Removal goes through the session lookup again, so entries are removed
                        // from the same collection they were enumerated from.
                        Global.GetMySessionVariables(Session.SessionID).colTableAndCommand.Remove(TaC);
                    }
                }
                catch (Exception ex)
                {
                    DB.ErrorHandler(ex, "", "remove TC", "");
                }

                // Cache miss: the new entry stores the key values read above together with the
                // command, so later requests can compare CommandText.
                if (!ThisRequestCanBeUsed)
                {
                    Global.ClsCustomSessionVariables.TableAndCommand TaC = new Global.ClsCustomSessionVariables.TableAndCommand { ClientIP = Request.UserHostAddress, SearchTerms = SearchTerms, Tag = Tag, GodMode = GodMode, StartIndex = StartIndex, CurrentOLECmd = cmd };
                    dt = new DataTable();

                    try
                    {
                        // Called with the target server name before every fresh query. Cached hits
                        // skip this call.
                        Global.IsItTimeToBreathe(ServerName);
                        // If the query throws, dt stays empty but is still cached below. The next
                        // lookup with the same key then sees zero rows, removes the entry and
                        // queries again.
                        dt.Load(cmd.ExecuteReader());
                    }
                    catch (Exception ex)
                    {
                        DB.ErrorHandler(ex, "", "new TC in found", cmd.CommandText);
                    }
                    TaC.CurrentDataTable = dt;
                    Global.GetMySessionVariables(Session.SessionID).colTableAndCommand.Add(TaC);
                }
            }
            catch (Exception ex)
            {
                // All failures are logged and swallowed here. The caller always receives a
                // DataTable and never an exception from this method.
                DB.ErrorHandler(ex, "", "main GetDT", "");
            }

            return dt;
        }

        /// <summary>
        /// Entry point for the page. Headers are set before any output, the whole feed is built in
        /// memory and then written in one Save.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Clear();
            Response.CacheControl = "no-cache";
            Response.ContentType = "application/xml";
            // Both the CacheControl header and HttpCachePolicy are set to no-cache, and Expires =
            // -1 marks the response as already expired. Each paging request therefore reaches the
            // server instead of a cached copy.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Expires = -1;
            // Allows the browser to keep the response in its history even though it is marked
            // no-cache.
            Response.Cache.SetAllowResponseInBrowserHistory(true);

            GetXmlToShow().Save(Response.Output);
            // Response.End stops the page lifecycle after the feed is written, so no page markup
            // is added to the XML.
            Response.End();
        }

        /// <summary>
        /// Builds the RSS document for one request. The steps are: reset paging state on the first
        /// page, load the shares, skip shares until the saved resume point, and filter shares by
        /// tag and folder access. Then for each share it builds and runs a Windows Search query and
        /// emits up to count readable, not yet emitted items. Logged exceptions from the SQLite
        /// read, from connecting and from the outer block are rethrown, so the request fails
        /// instead of returning a partial feed.
        /// </summary>
        private XmlDocument GetXmlToShow()
        {
            // Per-session paging state for this request. CurrentServer, CurrentShare and
            // CurrentStartIndex carry the position where the last page stopped.
            Global.ClsCustomSessionVariables.ThisRequest TR = Global.GetMySessionVariables(Session.SessionID).GetThisRequest(Request);

            bool GodMode = false;
            if (Request.QueryString["GodMode"] != null)
            {
                if (Request.QueryString["GodMode"] == "IsGodMode")
                {
                    GodMode = true;
                }
            }

            XmlDocument doc = new XmlDocument();

            XmlElement root = doc.CreateElement("rss");
            doc.AppendChild(root);
            root.SetAttribute("version", "2.0");
            // Declares the win prefix on the root so the win:System.* elements added per item
            // share this one namespace declaration.
            root.SetAttribute("xmlns:win", "http://schemas.microsoft.com/windows/2008/propertynamespace");

            XmlElement channel = doc.CreateElement("channel");
            root.AppendChild(channel);

            XmlElement title = doc.CreateElement("title");
            title.InnerText = "Search Results";
            channel.AppendChild(title);

            // TryParse overwrites the initial 1 with 0 when startIndex is missing or not numeric.
            // Only an explicit startIndex of 1 therefore takes the reset branch below.
            int intStartIndex = 1;
            Int32.TryParse(Request.QueryString["startIndex"], out intStartIndex);

            // First page: the paging position and stored results are cleared, and cached tables
            // for this search are thrown away so page one always queries the index afresh.
            if(intStartIndex == 1)
            {
                TR.CurrentmaxCnt = 0;
                TR.CurrentServer = "";
                TR.CurrentShare = "";
                TR.CurrentStartIndex = 1;
                TR.ClearSearchResults();

                //kill queue stores
                string SearchTerms = string.Empty;
                string Tag = string.Empty;
                int StartIndex = 0;
                // Same rule as GodMode above. It is read again here to match the cached entries
                // that belong to this search.
                bool OldGodMode = false;

                if (Request.QueryString["searchTerms"] != null)
                {
                    SearchTerms = Request.QueryString["searchTerms"];
                }
                if (Request.QueryString["tag"] != null)
                {
                    Tag = Request.QueryString["tag"];
                }
                if (Request.QueryString["GodMode"] != null)
                {
                    if (Request.QueryString["GodMode"] == "IsGodMode")
                    {
                        OldGodMode = true;
                    }
                }
                if (Request.QueryString["startIndex"] != null)
                {
                    Int32.TryParse(Request.QueryString["startIndex"], out StartIndex);
                }

                Collection<Global.ClsCustomSessionVariables.TableAndCommand> ToRemove = new Collection<Global.ClsCustomSessionVariables.TableAndCommand>();
                foreach (Global.ClsCustomSessionVariables.TableAndCommand TaC in Global.GetMySessionVariables(Session.SessionID).colTableAndCommand)
                {
                    try
                    {
                        // Entries older than 60 seconds are removed whatever their key, as in
                        // GetDataTable.
                        if ((DateTime.Now - TaC.LastAccessed).TotalSeconds > 60)
                        {
                            //cleanup old objects - dont really need to keep things for longer than a minute
                            ToRemove.Add(TaC);
                        }
                        else
                        {
                            // Unlike GetDataTable, this match ignores start index and command
                            // text, so every cached table for this client, terms, tag and flag is
                            // removed.
                            if (TaC.ClientIP == Request.UserHostAddress)
                            {
                                if (TaC.SearchTerms == SearchTerms)
                                {
                                    if (TaC.Tag == Tag)
                                    {
                                        if (TaC.GodMode == OldGodMode)
                                        {
                                            ToRemove.Add(TaC);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An entry that throws during comparison is logged and removed.
                        DB.ErrorHandler(ex, "", "f.TC.val", "");
                        ToRemove.Add(TaC);
                    }
                }

                foreach (Global.ClsCustomSessionVariables.TableAndCommand TaC in ToRemove)
                {
                    Global.GetMySessionVariables(Session.SessionID).colTableAndCommand.Remove(TaC);
                }
            }

            try
            {
                int intMaxRecs = 0;

                // The count parameter caps how many items this response emits. A missing or
                // invalid count gives 0, and then no share is queried and the channel has only its
                // title.
                Int32.TryParse(Request.QueryString["count"], out intMaxRecs);

                // StartFound first means the resume point has been reached. Later it also serves
                // as the include flag for the current share, set to false by the tag and access
                // checks.
                bool StartFound = false;
                DataTable dt = new DataTable();
                
                string BaseSearchPathUNC = string.Empty;
                string BaseSearchPathURL = string.Empty;

                try
                {
                    using (var conn = DB.GetSQLiteConnection()) {
                        conn.Open();

                        string Appendix = String.Empty;
                        if (Request.QueryString["tag"] != null)
                        {
                            // The tag is bound as a parameter wrapped in %, so this is a substring
                            // match. The exact tag comparison happens later, per row.
                            Appendix = " WHERE Tags LIKE @tag";
                        }
                        // The ORDER BY gives a fixed share order, which the resume logic relies on
                        // to skip to the share where the previous page stopped.
                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM ServerShares " + Appendix + " ORDER BY ClientPath, ServerName, ShareName", conn)) {
                            if (Request.QueryString["tag"] != null)
                            {
                                cmd.Parameters.AddWithValue("@tag", "%" + Request.QueryString["tag"] + "%");
                            }
                            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd)) {
                                adapter.Fill(dt);
                            }
                        }

                        conn.Close();
                    }
                }
                catch (Exception ex) {
                    DB.ErrorHandler(ex, "", "SQLite", "");
                    // Logged and rethrown: without the share list no feed can be built, so the
                    // request fails.
                    throw;
                }

                try
                {
                    using (DataTableReader dtr = dt.CreateDataReader())
                    {
                        while (dtr.Read())
                        {
                            // The cast requires the user identity to be a WindowsIdentity; any
                            // other identity type throws InvalidCastException. A "DOMAIN\name"
                            // value keeps only the part after the backslash.
                            string UserName = ((WindowsIdentity)User.Identity).Name;
                            if (UserName.Contains("\\")) {
                                UserName = UserName.Split('\\')[1];
                            }
                            BaseSearchPathUNC = "\\\\" + dtr["ServerName"].ToString() + "\\" + dtr["ShareName"].ToString().ToLower().Replace("'", "''").Replace("%username%", UserName);
                            BaseSearchPathURL = "file://" + dtr["ServerName"].ToString() + "/" + dtr["ShareName"].ToString().ToLower().Replace("'", "''").Replace("\\", "/").Replace("%username%", UserName);

                            if (!StartFound)
                            {
                                // A later page (index above the stored one) skips shares until it
                                // reaches the server and share where the last page filled up, then
                                // records the new index. The names are compared in their raw,
                                // non-lowercased form, the same form in which they are stored when
                                // a page fills.
                                if (intStartIndex > TR.CurrentStartIndex)
                                {
                                    if (dtr["ServerName"].ToString() == TR.CurrentServer)
                                    {
                                        if (dtr["ShareName"].ToString() == TR.CurrentShare)
                                        {
                                            TR.CurrentStartIndex = intStartIndex;
                                            StartFound = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // Not a later page: searching starts at the current share.
                                    // Once CurrentStartIndex equals intStartIndex, this branch
                                    // also turns StartFound back on for each share after one that
                                    // the tag or access check rejected.
                                    StartFound = true;
                                }
                            }

                            if (StartFound)
                            {
                                //filter on Tag
                                if (!GodMode)
                                {
                                    if (Request.QueryString["tag"] != null)
                                    {
                                        string QueryTag = Request.QueryString["tag"].ToLower();
                                        if (QueryTag.Length > 0)
                                        {
                                            // Exact match against each comma-separated tag,
                                            // trimmed and case-insensitive. Shares tagged "hr,
                                            // finance" pass for tag "Finance" but not for "fin",
                                            // even though the SQLite LIKE accepted both.
                                            string[] ServerShareTags = dtr["tags"].ToString().ToLower().Split(',');
                                            StartFound = false;
                                            foreach (string ServerTag in ServerShareTags)
                                            {
                                                if (ServerTag.Trim() == QueryTag.Trim())
                                                {
                                                    StartFound = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Extra NOT LIKE clauses for first-level folders the user cannot read.
                            // It is reset for each share.
                            String AddFilter = string.Empty;
                            if (StartFound)
                            {
                                if (!GodMode)
                                {
                                    //clear bad network paths, dont like wasted effort - so run it BEFORE we start repeated requests - check the basesearch folder now
                                    try
                                    {
                                        // Start time for the seven-second limit on the folder
                                        // checks below.
                                        DateTime TimedOut = DateTime.Now;
                                        // The share is included only if the base folder is
                                        // readable and at least one first-level subfolder is
                                        // readable. A base folder with no subfolders leaves the
                                        // share skipped.
                                        StartFound = false;
                                        // Doubled quotes are undone here because this is a
                                        // file-system path, not a SQL literal.
                                        if (clsChecks.HasReadAccess(GodMode, ((WindowsIdentity)User.Identity), BaseSearchPathUNC.Replace("''", "'"), Session.SessionID))
                                        {
                                            DirectoryInfo dirBase = new DirectoryInfo(BaseSearchPathUNC.Replace("''", "'"));
                                            // Bases with more than 9999 subfolders are not
                                            // scanned, so StartFound stays false and the share is
                                            // skipped.
                                            if (dirBase.GetDirectories().Count() <= 9999) {
                                                foreach (DirectoryInfo di in dirBase.GetDirectories())
                                                {
                                                    try
                                                    {
                                                        // 70,000,000 ticks of 100 ns is 7 seconds.
                                                        // Subfolders not reached by then get no NOT LIKE
                                                        // filter, and the share is included only if one of
                                                        // the checked subfolders was readable.
                                                        if (((DateTime.Now - TimedOut).Ticks > 70000000))
                                                        {
                                                            //stop checking after 7 seconds
                                                            break;
                                                        }
                                                        if (!clsChecks.HasReadAccess(GodMode, ((WindowsIdentity)User.Identity), di.FullName, Session.SessionID))
                                                        {
                                                            AddFilter += " AND System.ItemURL NOT LIKE '%" + di.FullName.Replace("\\", "/").Replace("'", "''") + "%' ";
                                                        }
                                                        else
                                                        {
                                                            StartFound = true;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        DB.ErrorHandler(ex, "", "in 1st level sdi", di.FullName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        DB.ErrorHandler(ex, "", "1st level directories", BaseSearchPathUNC);
                                    }
                                }
                            }
                            
                            {
                                if (StartFound)
                                {
                                    try
                                    {
                                        // Once the item budget is used up, the else branch leaves
                                        // the share loop entirely.
                                        if (intMaxRecs > 0) {
                                            // Windows Search OLE DB provider. A new connection is
                                            // opened for each share that passes the checks, and
                                            // the query runs against that share's server through
                                            // the server-qualified SYSTEMINDEX name.
                                            using (OleDbConnection connection = new OleDbConnection("Provider=Search.CollatorDSO;Extended Properties='Application=Windows'"))
                                            {

                                                connection.Open();

                                                //based fields on https://msdn.microsoft.com/en-us/library/windows/desktop/dd561977%28v=vs.85%29.aspx
                                                //and https://msdn.microsoft.com/en-us/library/windows/desktop/dd561432%28v=vs.85%29.aspx
                                                string AddFields = " System.ItemName, System.ItemPathDisplay,System.ItemUrl, System.DateModified, System.Size,  System.MIMEType, System.Author, System.DateCreated, System.ItemFolderPathDisplay, System.Search.AutoSummary,  System.FileExtension, System.ItemType ";

                                                // searchTerms must be present; a missing value
                                                // throws here, and the catch around it rethrows. The
                                                // text is lowercased, so every operator test below
                                                // is case-insensitive. Quotes are doubled once here
                                                // for all literals built from it.
                                                string SearchString = Request.QueryString["searchTerms"].ToLower();
                                                SearchString = SearchString.Replace("'", "''");

                                                //datemodified:today datemodified:yesterday datemodified:this week datemodified:last week datemodified:this month datemodified:last month datemodified:this year datemodified:last year datemodified:> datemodified:<
                                                string DateModifiedCriteria = string.Empty;

                                                // All relative date ranges are based on UTC now and
                                                // written as year-month-day without zero padding.
                                                // Each datemodified: test assigns
                                                // DateModifiedCriteria rather than appending to it,
                                                // so if several are present the last one matched in
                                                // this order wins.
                                                DateTime D1 = DateTime.UtcNow;
                                                
                                                if (SearchString.Contains("datemodified:today"))
                                                {
                                                    SearchString = SearchString.Replace("datemodified:today", "");
                                                    string D = D1.Year.ToString() + "-" + D1.Month.ToString() + "-" + D1.Day.ToString();
                                                    DateModifiedCriteria = " AND System.DateModified >= '" + D + "' ";

                                                }

                                                if (SearchString.Contains("datemodified:yesterday"))
                                                {
                                                    SearchString = SearchString.Replace("datemodified:yesterday", "");
                                                    DateTime D1Y = D1.AddDays(-1);
                                                    string D1YS = D1Y.Year.ToString() + "-" + D1Y.Month.ToString() + "-" + D1Y.Day.ToString();
                                                    string D1YE = D1.Year.ToString() + "-" + D1.Month.ToString() + "-" + D1.Day.ToString();
                                                    DateModifiedCriteria = " AND System.DateModified >= '" + D1YS + "' AND System.DateModified < '" + D1YE + "' ";
                                                }

                                                if (SearchString.Contains("datemodified:this week"))
                                                {
                                                    SearchString = SearchString.Replace("datemodified:this week", "");
                                                    // Days back to Sunday: (7 + weekday) % 7 with Sunday
                                                    // = 0. On a Wednesday (3) this goes back 3 days, and
                                                    // .Date drops the time.
                                                    DateTime D1s = D1.AddDays(-1 * ((7 + (DateTime.UtcNow.DayOfWeek - DayOfWeek.Sunday)) % 7)).Date;
                                                    string D = D1s.Year.ToString() + "-" + D1s.Month.ToString() + "-" + D1s.Day.ToString();
                                                    DateModifiedCriteria = " AND System.DateModified >= '" + D + "' ";
                                                }

                                                if (SearchString.Contains("datemodified:last week"))
                                                {
                                                    SearchString = SearchString.Replace("datemodified:last week", "");
                                                    DateTime D1s = D1.AddDays(-1 * ((7 + (DateTime.UtcNow.DayOfWeek - DayOfWeek.Sunday)) % 7)).Date;
                                                    // The range starts eight days before the start of
                                                    // this week and ends at the start of this week,
                                                    // exclusive.
                                                    string D1LWS = (D1s.AddDays(-8)).Year.ToString() + "-" + (D1s.AddDays(-8)).Month.ToString() + "-" + ((D1s.AddDays(-8)).Day).ToString();
                                                    string D1LWE = D1s.Year.ToString() + "-" + D1s.Month.ToString() + "-" + (D1s.Day).ToString();
                                                    DateModifiedCriteria = " AND System.DateModified >= '" + D1LWS + "' AND System.DateModified < '" + D1LWE + "' ";
                                                }

                                                if (SearchString.Contains("datemodified:this month"))
                                                {
                                                    SearchString = SearchString.Replace("datemodified:this month", "");
                                                    string D1WS = (D1.Year).ToString() + "-" + D1.Month.ToString() + "-1";
                                                    DateModifiedCriteria = " AND System.DateModified >= '" + D1WS + "' ";
                                                }

                                                if (SearchString.Contains("datemodified:last month"))
                                                {
                                                    SearchString = SearchString.Replace("datemodified:last month", "");
                                                    // AddMonths(-1) handles January by moving to
                                                    // December of the previous year, so the range runs
                                                    // from the first of last month up to the first of
                                                    // this month.
                                                    DateTime D1LM = D1.AddMonths(-1);
                                                    string D1LMS = (D1LM.Year).ToString() + "-" + D1LM.Month.ToString() + "-1";
                                                    string D1LME = (D1.Year).ToString() + "-" + D1.Month.ToString() + "-1";
                                                    DateModifiedCriteria = " AND System.DateModified >= '" + D1LMS + "' AND System.DateModified < '" + D1LME + "' ";
                                                }

                                                if (SearchString.Contains("datemodified:this year"))
                                                {
                                                    SearchString = SearchString.Replace("datemodified:this year", "");
                                                    string D1YS = (D1.Year).ToString() + "-1-1";
                                                    DateModifiedCriteria = " AND System.DateModified >= '" + D1YS + "' ";
                                                }

                                                if (SearchString.Contains("datemodified:last year"))
                                                {
                                                    SearchString = SearchString.Replace("datemodified:last year", "");
                                                    string D1LYS = (D1.Year - 1).ToString() + "-1-1";
                                                    string D1LYE = (D1.Year).ToString() + "-1-1";
                                                    DateModifiedCriteria = " AND System.DateModified >= '" + D1LYS + "' AND System.DateModified < '" + D1LYE + "' ";
                                                }

                                                if (SearchString.Contains("datemodified:>"))
                                                {
                                                    string sDate = string.Empty;
                                                    // The value is the text after the operator up to the
                                                    // next space. If it does not parse as a date, no
                                                    // criterion is set but that text is still removed
                                                    // from the search string.
                                                    string[] DateTest = Regex.Split(SearchString, "datemodified:>");
                                                    if (DateTest.Length > 0)
                                                    {
                                                        sDate = DateTest[1];
                                                        if (sDate.Contains(" "))
                                                        {
                                                            sDate = sDate.Split(' ')[0];
                                                        }
                                                    }

                                                    DateTime dtSpecified = DateTime.Now;
                                                    if (DateTime.TryParse(sDate, out dtSpecified))
                                                    {
                                                        DateModifiedCriteria = " AND System.DateModified > '" + dtSpecified.Year.ToString() + "-" + dtSpecified.Month.ToString() + "-" + dtSpecified.Day.ToString() + "' ";
                                                    }

                                                    SearchString = SearchString.Replace("datemodified:>" + sDate, "");
                                                }

                                                if (SearchString.Contains("datemodified:<"))
                                                {
                                                    string sDate = string.Empty;
                                                    // Same parsing as datemodified:> with the comparison
                                                    // reversed. When both are present, this one runs
                                                    // later and replaces the criterion set by the >
                                                    // operator.
                                                    string[] DateTest = Regex.Split(SearchString, "datemodified:<");
                                                    if (DateTest.Length > 0)
                                                    {
                                                        sDate = DateTest[1];
                                                        if (sDate.Contains(" "))
                                                        {
                                                            sDate = sDate.Split(' ')[0];
                                                        }
                                                    }

                                                    DateTime dtSpecified = DateTime.Now;
                                                    if (DateTime.TryParse(sDate, out dtSpecified))
                                                    {
                                                        DateModifiedCriteria = " AND System.DateModified < '" + dtSpecified.Year.ToString() + "-" + dtSpecified.Month.ToString() + "-" + dtSpecified.Day.ToString() + "' ";
                                                    }

                                                    SearchString = SearchString.Replace("datemodified:<" + sDate, "");
                                                }

                                                // Size bands are in bytes and, like the date
                                                // operators, each one replaces the previous one, so
                                                // "size:small size:large" ends with the large band.
                                                string SizeCriteria = string.Empty;
                                                //"size:empty","size:tiny","size:small","size:medium","size:large", "size:huge","size:gigantic"

                                                if (SearchString.Contains("size:empty"))
                                                {
                                                    SearchString = SearchString.Replace("size:empty", "");
                                                    SizeCriteria = " AND System.Size = 0 ";
                                                }

                                                if (SearchString.Contains("size:tiny"))
                                                {
                                                    SearchString = SearchString.Replace("size:tiny", "");
                                                    SizeCriteria = " AND System.Size < 17000 ";
                                                }

                                                if (SearchString.Contains("size:small"))
                                                {
                                                    SearchString = SearchString.Replace("size:small", "");
                                                    SizeCriteria = " AND System.Size >= 17000 AND System.Size < 1000000 ";
                                                }

                                                if (SearchString.Contains("size:medium"))
                                                {
                                                    SearchString = SearchString.Replace("size:medium", "");
                                                    SizeCriteria = " AND System.Size >= 1000000 AND System.Size < 128000000 ";
                                                }

                                                if (SearchString.Contains("size:large"))
                                                {
                                                    SearchString = SearchString.Replace("size:large", "");
                                                    SizeCriteria = " AND System.Size >= 128000000 AND System.Size < 1000000000 ";
                                                }

                                                if (SearchString.Contains("size:huge"))
                                                {
                                                    SearchString = SearchString.Replace("size:huge", "");
                                                    SizeCriteria = " AND System.Size >= 1000000000 AND System.Size < 4000000000 ";
                                                }

                                                if (SearchString.Contains("size:gigantic"))
                                                {
                                                    SearchString = SearchString.Replace("size:gigantic", "");
                                                    SizeCriteria = " AND System.Size >= 4000000000 ";
                                                }

                                                //kind operators are removed from the search text
                                                if (SearchString.Contains("kind:calendar"))
                                                {
                                                    SearchString = SearchString.Replace("kind:calendar", "");
                                                }
                                                if (SearchString.Contains("kind:communication"))
                                                {
                                                    SearchString = SearchString.Replace("kind:communication", "");
                                                }
                                                if (SearchString.Contains("kind:contact"))
                                                {
                                                    SearchString = SearchString.Replace("kind:contact", "");
                                                }
                                                if (SearchString.Contains("kind:document"))
                                                {
                                                    SearchString = SearchString.Replace("kind:document", "");
                                                }
                                                if (SearchString.Contains("kind:e-mail"))
                                                {
                                                    SearchString = SearchString.Replace("kind:e-mail", "");
                                                }
                                                if (SearchString.Contains("kind:feed"))
                                                {
                                                    SearchString = SearchString.Replace("kind:feed", "");
                                                }
                                                if (SearchString.Contains("kind:folder"))
                                                {
                                                    SearchString = SearchString.Replace("kind:folder", "");
                                                }
                                                if (SearchString.Contains("kind:game"))
                                                {
                                                    SearchString = SearchString.Replace("kind:game", "");
                                                }
                                                if (SearchString.Contains("kind:instant message"))
                                                {
                                                    SearchString = SearchString.Replace("kind:instant message", "");
                                                }
                                                if (SearchString.Contains("kind:journal"))
                                                {
                                                    SearchString = SearchString.Replace("kind:journal", "");
                                                }
                                                if (SearchString.Contains("kind:link"))
                                                {
                                                    SearchString = SearchString.Replace("kind:link", "");
                                                }
                                                if (SearchString.Contains("kind:movie"))
                                                {
                                                    SearchString = SearchString.Replace("kind:movie", "");
                                                }
                                                if (SearchString.Contains("kind:music"))
                                                {
                                                    SearchString = SearchString.Replace("kind:music", "");
                                                }
                                                if (SearchString.Contains("kind:note"))
                                                {
                                                    SearchString = SearchString.Replace("kind:note", "");
                                                }
                                                if (SearchString.Contains("kind:picture"))
                                                {
                                                    SearchString = SearchString.Replace("kind:picture", "");
                                                }
                                                if (SearchString.Contains("kind:playlist"))
                                                {
                                                    SearchString = SearchString.Replace("kind:playlist", "");
                                                }
                                                if (SearchString.Contains("kind:program"))
                                                {
                                                    SearchString = SearchString.Replace("kind:program", "");
                                                }
                                                if (SearchString.Contains("kind:recorded tv"))
                                                {
                                                    SearchString = SearchString.Replace("kind:recorded tv", "");
                                                }
                                                if (SearchString.Contains("kind:saved search"))
                                                {
                                                    SearchString = SearchString.Replace("kind:saved search", "");
                                                }
                                                if (SearchString.Contains("kind:task"))
                                                {
                                                    SearchString = SearchString.Replace("kind:task", "");
                                                }
                                                if (SearchString.Contains("kind:video"))
                                                {
                                                    SearchString = SearchString.Replace("kind:video", "");
                                                }
                                                if (SearchString.Contains("kind:web history"))
                                                {
                                                    SearchString = SearchString.Replace("kind:web history", "");
                                                }
                                                if (SearchString.Contains("kind:unknown"))
                                                {
                                                    SearchString = SearchString.Replace("kind:unknown", "");
                                                }

                                                //type used to be filetype in DSO so we dont break/confuse old users - it searches for a file EXTENSION
                                                string FileExtensionCriteria = string.Empty;
                                                // type: filters by extension on the item name. Dots
                                                // and asterisks are removed and "%." is put in
                                                // front, so "type:*.pdf" and "type:pdf" both become
                                                // LIKE '%.pdf'.
                                                if (SearchString.Contains("type:"))
                                                {
                                                    string sFileExtension = string.Empty;
                                                    string[] FileExtensionTest = Regex.Split(SearchString, "type:");
                                                    if (FileExtensionTest.Length > 0)
                                                    {
                                                        sFileExtension = FileExtensionTest[1];
                                                        if (sFileExtension.Contains(" "))
                                                        {
                                                            sFileExtension = sFileExtension.Split(' ')[0].Trim();
                                                        }
                                                    }

                                                    FileExtensionCriteria = " AND System.ItemName LIKE '%." + sFileExtension.Replace(".", "").Replace("*", "") + "' ";
                                                    // Removes the operator with the raw extension text
                                                    // as typed, so "type:*.pdf" is removed whole.
                                                    SearchString = SearchString.Replace("type:" + sFileExtension, "");
                                                }
                                                //"name:"
                                                string ItemNameCriteria = string.Empty;
                                                // name: accepts one word or a quoted value. When
                                                // quoted, all quote marks are removed from the rest
                                                // of the string, so name:"annual report" gives
                                                // "annual report".
                                                if (SearchString.Contains("name:"))
                                                {
                                                    string sItemName = string.Empty;
                                                    string[] ItemNameTest = Regex.Split(SearchString, "name:");
                                                    if (ItemNameTest.Length > 0)
                                                    {
                                                        sItemName = ItemNameTest[1];
                                                        if (SearchString.Contains("name:\""))
                                                        {
                                                            string[] sTestMultiWord = sItemName.Split('"');
                                                            if (sTestMultiWord.Length > 0)
                                                            {
                                                                sItemName = ItemNameTest[1].Replace("\"", "").Trim();
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (sItemName.Contains(" "))
                                                            {
                                                                sItemName = sItemName.Split(' ')[0].Trim();
                                                            }
                                                        }
                                                    }

                                                    // Asterisks become % before cleaning, so "name:rep*"
                                                    // becomes LIKE '%rep%%'.
                                                    ItemNameCriteria = " AND System.ItemName LIKE '%" + CleanFileNameForSQL(sItemName.Replace("*", "%")) + "%' ";
                                                    // Both the quoted and the bare form are removed,
                                                    // because the parsed value no longer contains the
                                                    // quote marks.
                                                    SearchString = SearchString.Replace("name:\"" + sItemName + "\"", "");
                                                    SearchString = SearchString.Replace("name:" + sItemName, "");
                                                }
                                                //"folderpath:"
                                                string FolderPathCriteria = string.Empty;
                                                // Parsed like name:. The share's ClientPath is then
                                                // stripped, so a path typed as the client sees it
                                                // matches the server URL. With ClientPath "H:",
                                                // "folderpath:h:\projects" becomes LIKE '%projects%'
                                                // on System.ItemUrl.
                                                if (SearchString.Contains("folderpath:"))
                                                {
                                                    string sFolderPath = string.Empty;
                                                    string[] FolderPathTest = Regex.Split(SearchString, "folderpath:");
                                                    if (FolderPathTest.Length > 0)
                                                    {
                                                        sFolderPath = FolderPathTest[1];
                                                        if (SearchString.Contains("folderpath:\""))
                                                        {
                                                            string[] sTestMultiWord = sFolderPath.Split('"');
                                                            if (sTestMultiWord.Length > 0)
                                                            {
                                                                sFolderPath = FolderPathTest[1].Replace("\"", "").Trim();
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (sFolderPath.Contains(" "))
                                                            {
                                                                sFolderPath = sFolderPath.Split(' ')[0].Trim();
                                                            }
                                                        }
                                                    }


                                                    FolderPathCriteria = " AND System.ItemUrl LIKE '%" + sFolderPath.Replace(dtr["ClientPath"].ToString().ToLower() + "\\", "").Replace("*", "%").Replace("\\", "/") + "%' ";
                                                    SearchString = SearchString.Replace("folderpath:\"" + sFolderPath + "\"", "");
                                                    SearchString = SearchString.Replace("folderpath:" + sFolderPath, "");
                                                }
                                                //"tags:"
                                                string TagsCriteria = string.Empty;
                                                // tags: matches a substring of System.Keywords, with
                                                // * as a wildcard, and takes only the word after the
                                                // operator.
                                                if (SearchString.Contains("tags:"))
                                                {
                                                    string sTag = string.Empty;
                                                    string[] TagTest = Regex.Split(SearchString, "tags:");
                                                    if (TagTest.Length > 0)
                                                    {
                                                        sTag = TagTest[1];
                                                        if (sTag.Contains(" "))
                                                        {
                                                            sTag = sTag.Split(' ')[0];
                                                        }
                                                    }


                                                    TagsCriteria = " AND System.Keywords LIKE '%" + sTag.Replace("*", "%") + "%' ";
                                                    SearchString = SearchString.Replace("tags:" + sTag, "");
                                                }

                                                // What remains after all operators are stripped is
                                                // the free text, used both as a full-text phrase and
                                                // as a file-name substring.
                                                string TextCriteria = SearchString.Trim().Replace("*", "%");

                                                // The Scope limits results to the share's URL tree.
                                                // The text matches either through CONTAINS on the
                                                // quoted phrase or through the item name, and all
                                                // operator criteria and NOT LIKE folder filters are
                                                // ANDed on.
                                                OleDbCommand command = new OleDbCommand("SELECT " + AddFields + " FROM " + dtr["ServerName"].ToString().Replace("'", "''") + ".SYSTEMINDEX WHERE Scope = '" + BaseSearchPathURL + "/' AND (CONTAINS('\"" + TextCriteria + "\"') OR System.ItemName LIKE '%" + CleanFileNameForSQL(TextCriteria) + "%') " + SizeCriteria + DateModifiedCriteria + AddFilter 
                                                    + FileExtensionCriteria + ItemNameCriteria + FolderPathCriteria + TagsCriteria + " ORDER BY System.ItemUrl ", connection);

                                                try
                                                {
                                                    // This may be the cached table from the previous
                                                    // page, minus the rows deleted there. Deletions
                                                    // below persist in the cache, so paging continues
                                                    // with the remaining rows.
                                                    DataTable dt_DB = GetDataTable(command, dtr["ServerName"].ToString());

                                                    // The table is read with a fresh DataTableReader on
                                                    // each pass. After rows are deleted, the pass ends,
                                                    // AcceptChanges drops them, and reading starts again
                                                    // from the top.
                                                    bool Redo = true;
                                                    while (Redo)
                                                    {
                                                        DataTableReader dtr_DB = dt_DB.CreateDataReader();
                                                        Redo = false;
                                                        while (dtr_DB.Read())
                                                        {
                                                            if (!GodMode)
                                                            {
                                                                //remove rows below paths the user is known to have no access to, then read the table again
                                                                try
                                                                {
                                                                    // Freezing is switched on around the read of
                                                                    // AllNoAccessPaths and switched off again in
                                                                    // finally, even if the cleanup throws.
                                                                    Global.GetMySessionVariables(Session.SessionID).FreezeKnownBadPaths(true);
                                                                    // Only known no-access paths under this share's UNC
                                                                    // base are considered. ToList copies them before any
                                                                    // rows are deleted.
                                                                    foreach (string Prefix in Global.GetMySessionVariables(Session.SessionID).AllNoAccessPaths.Where(x => x.StartsWith(BaseSearchPathUNC)).ToList())
                                                                    {
                                                                        if (dt_DB.Rows.Count > 0)
                                                                        {
                                                                            // Square brackets, * and % are wrapped in [] so
                                                                            // DataTable LIKE treats them literally, and quotes
                                                                            // are doubled. "\\fs1\a[1]" becomes
                                                                            // "\\fs1\a[[]1[]]". Any deletion forces another pass
                                                                            // over the table.
                                                                            foreach (DataRow r in dt_DB.Select("System.ItemPathDisplay LIKE '" + Regex.Replace(Prefix, @"[\[\]*%]", "[$0]").Replace("'", "''") + "%'"))
                                                                            {
                                                                                r.Delete();
                                                                                Redo = true;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    DB.ErrorHandler(ex, "", "cleanup dt", BaseSearchPathUNC);
                                                                }
                                                                finally
                                                                {
                                                                    Global.GetMySessionVariables(Session.SessionID).FreezeKnownBadPaths(false);
                                                                }
                                                            }

                                                            if (Redo)
                                                            {
                                                                //if this datatable has removed content, we cant keep reading it, so we drop out of this while having flipped the Redo flag back to true
                                                                break;
                                                            }

                                                            if (dtr_DB.HasRows)
                                                            {
                                                                // URLs that AlreadyInOutput reports as already
                                                                // emitted are not written again. The rows are still
                                                                // deleted below either way.
                                                                if (!clsChecks.AlreadyInOutput(dtr_DB["System.ItemUrl"].ToString(), Session.SessionID, Request))
                                                                {
                                                                    if (clsChecks.HasReadAccess(GodMode, ((WindowsIdentity)User.Identity), dtr_DB["System.ItemUrl"].ToString().Replace("file://", "\\\\"), Session.SessionID))
                                                                    {
                                                                        XmlElement item = doc.CreateElement("item");
                                                                        channel.AppendChild(item);

                                                                        XmlElement titleitem = doc.CreateElement("title");
                                                                        item.AppendChild(titleitem);
                                                                        titleitem.InnerText = dtr_DB["System.ItemName"].ToString();

                                                                        XmlElement descitem = doc.CreateElement("description");
                                                                        item.AppendChild(descitem);
                                                                        // Multi-valued properties are joined and characters
                                                                        // invalid in XML are removed by
                                                                        // GetStringValueFromField, so InnerText and Save do
                                                                        // not fail on index data.
                                                                        descitem.InnerText = GetStringValueFromField(dtr_DB, "System.Search.AutoSummary");

                                                                        XmlElement linkitem = doc.CreateElement("link");
                                                                        item.AppendChild(linkitem);
                                                                        string RealLinkAddress = GetStringValueFromField(dtr_DB, "System.ItemUrl");
                                                                        RealLinkAddress = Regex.Replace(RealLinkAddress.Replace("$", "").Replace("'", ""), Regex.Escape(BaseSearchPathURL.Replace("$", "").Replace("'", "")), dtr["ClientPath"].ToString(), RegexOptions.IgnoreCase).Replace("\\", "/").Replace(" ", "%20");
                                                                        RealLinkAddress = RealLinkAddress.Replace(BaseSearchPathURL.Replace("$", "").Replace("'", ""), dtr["ClientPath"].ToString());
                                                                        if (!RealLinkAddress.Contains("file://"))
                                                                        {
                                                                            RealLinkAddress = "file:///" + RealLinkAddress;
                                                                        }
                                                                        linkitem.InnerText = RealLinkAddress;

                                                                        XmlElement enclosureitem = doc.CreateElement("enclosure");
                                                                        item.AppendChild(enclosureitem);
                                                                        enclosureitem.SetAttribute("url", RealLinkAddress);
                                                                        enclosureitem.SetAttribute("type", GetStringValueFromField(dtr_DB, "System.MIMEType"));
                                                                        // The raw System.Size is used as the enclosure
                                                                        // length. An empty size gives an empty attribute.
                                                                        enclosureitem.SetAttribute("length", dtr_DB["System.Size"].ToString());

                                                                        XmlElement feitem = doc.CreateElement("win", "System.FileExtension", "http://schemas.microsoft.com/windows/2008/propertynamespace");
                                                                        item.AppendChild(feitem);
                                                                        feitem.InnerText = GetStringValueFromField(dtr_DB, "System.FileExtension");

                                                                        XmlElement athitem = doc.CreateElement("win", "System.Author", "http://schemas.microsoft.com/windows/2008/propertynamespace");
                                                                        item.AppendChild(athitem);
                                                                        athitem.InnerText = GetStringValueFromField(dtr_DB, "System.Author");

                                                                        XmlElement WinItemtypeitem = doc.CreateElement("win", "System.ItemType", "http://schemas.microsoft.com/windows/2008/propertynamespace");
                                                                        item.AppendChild(WinItemtypeitem);
                                                                        WinItemtypeitem.InnerText = GetStringValueFromField(dtr_DB, "System.ItemType");

                                                                        DateTime dtTestDate;
                                                                        if (DateTime.TryParse(dtr_DB["System.DateModified"].ToString(), out dtTestDate))
                                                                        {
                                                                            XmlElement pubDate = doc.CreateElement("pubDate");
                                                                            item.AppendChild(pubDate);
                                                                            // The "R" format gives the RFC 1123 date form that
                                                                            // RSS pubDate uses. Unparsable dates leave out the
                                                                            // element.
                                                                            pubDate.InnerText = dtTestDate.ToString("R");
                                                                        }

                                                                        // The budget is counted only for items actually
                                                                        // emitted. Items skipped as duplicates or unreadable
                                                                        // do not use it up.
                                                                        intMaxRecs--;
                                                                        //keep track of how many, no point pulling the full results in SMB
                                                                        if (intMaxRecs <= 0)
                                                                        {
                                                                            // Stores where this page stopped so the next
                                                                            // startIndex resumes at this server and share. The
                                                                            // break skips the row deletion below, so this row
                                                                            // stays in the cached table and is read again on the
                                                                            // next page, where the AlreadyInOutput check
                                                                            // applies.
                                                                            TR.CurrentmaxCnt = intMaxRecs;
                                                                            TR.CurrentServer = dtr["ServerName"].ToString();
                                                                            TR.CurrentShare = dtr["ShareName"].ToString();
                                                                            break;
                                                                        }
                                                                    }
                                                                }

                                                                bool FirstMatch = true;
                                                                try
                                                                {
                                                                    // Deletes every row with this URL. Deleting only the
                                                                    // current row lets reading go on, but a second match
                                                                    // means duplicates were removed, and reading
                                                                    // restarts after AcceptChanges. A URL present three
                                                                    // times triggers a restart.
                                                                    foreach (DataRow dr_DB_d in dt_DB.Select("System.ItemUrl = '" + dtr_DB["System.ItemUrl"].ToString().Replace("'", "''") + "'"))
                                                                    {
                                                                        dr_DB_d.Delete();
                                                                        if (!FirstMatch)
                                                                        {
                                                                            Redo = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            FirstMatch = false;
                                                                        }
                                                                    }
                                                                    if (!FirstMatch && Redo)
                                                                    {
                                                                        //once we kill bad stuff - we have to bounce out of this datatablereader
                                                                        break;
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    DB.ErrorHandler(ex, "", "processing dtr", dtr_DB["System.ItemUrl"].ToString());
                                                                }
                                                            }
                                                        }
                                                        if (Redo)
                                                        {
                                                            // Physically removes the rows marked deleted before
                                                            // the next pass. An empty table ends the loop for
                                                            // this share.
                                                            dt_DB.AcceptChanges();
                                                            if (dt_DB.Rows.Count == 0)
                                                            {
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Errors while processing one share's rows are
                                                    // logged and swallowed, so the remaining shares are
                                                    // still searched.
                                                    DB.ErrorHandler(ex, "", "processing dt", "");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Leaves the share loop: the item budget is zero or
                                            // negative, so no further share is queried.
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        DB.ErrorHandler(ex, "", "connecting to target search", "");
                                        // Logged and rethrown, so a failure to reach the search
                                        // provider fails the whole request.
                                        throw;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DB.ErrorHandler(ex, "", "SQLite-READ", "");
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Outermost handler. It logs once more and rethrows, so Page_Load never writes a
                // partial document.
                DB.ErrorHandler(ex, "", "master", "");
                throw;
            }

            return doc;
        }

        /// <summary>
        /// Prepares text for a LIKE pattern on file names. It removes / ? " &lt; &gt; |, turns *
        /// into % and trims, so " re?port* " becomes "report%".
        /// </summary>
        private string CleanFileNameForSQL(string FileName)
        {
            string tRt = FileName;
            tRt = tRt.Replace("/", string.Empty);
            tRt = tRt.Replace("*", "%");
            tRt = tRt.Replace("?", string.Empty);
            tRt = tRt.Replace("\"", string.Empty);
            tRt = tRt.Replace("\"", string.Empty);
            tRt = tRt.Replace("<", string.Empty);
            tRt = tRt.Replace(">", string.Empty);
            tRt = tRt.Replace("|", string.Empty);
            return tRt.Trim();
        }

        /// <summary>
        /// Reads a column as text for XML output. A string[] with one element returns that element,
        /// and one with several is joined with ", ", so ["A","B"] gives "A, B". Other values use
        /// ToString, and DBNull gives an empty string. On an exception the error is logged and an
        /// empty string is returned.
        /// </summary>
        private string GetStringValueFromField(DataTableReader reader, string FieldName)
        {
            string tRt = string.Empty;
            try
            {
                if (reader[FieldName] is string[])
                {
                    string[] ScrStringArray = (string[])reader[FieldName];
                    if (ScrStringArray.GetLength(0) == 1)
                    {
                        tRt = ScrStringArray[0];
                    }
                    else
                    {
                        tRt = String.Join(", ", ScrStringArray);
                    }
                }
                else
                {
                    // Non-array values, including dates and numbers, use their default ToString
                    // form.
                    tRt = reader[FieldName].ToString();
                }


                //Remove bad XMl characters
                tRt = new string(tRt.Where(ch => XmlConvert.IsXmlChar(ch)).ToArray());
            }
            catch (Exception ex)
            {
                DB.ErrorHandler(ex, "", "main", FieldName);
            }

            return tRt;
        }

    }
}
