/*
 * Keeps process-wide state for the web application in two static collections. One holds an entry
 * per user, with that user's session IDs, cached path and access-rule verdicts, per-search request
 * records and open table/command pairs. The other holds an entry per server with the time of its
 * last request. Session_Start creates or joins a user entry through GetMySessionVariables, which
 * matches by session ID or by user name, and Session_End detaches the ended session ID and prunes
 * idle entries. Code that queries servers calls IsItTimeToBreathe first, so requests to one server
 * are spaced by about 500 ms. The static collections are guarded by locking on the collection
 * objects themselves, so any reader that iterates them must take the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace CyvoVia
{
    public class Global : System.Web.HttpApplication
    {
        /// <summary>
        /// Shared by all requests and sessions of the application; GetMySessionVariables,
        /// Session_End and the monitoring page all lock on this collection object before touching
        /// it.
        /// </summary>
        public static Collection<ClsCustomSessionVariables> colCustomSessionVariables = new Collection<ClsCustomSessionVariables>();
        /// <summary>
        /// Entries are added by IsItTimeToBreathe under a lock on this collection, one per server
        /// name.
        /// </summary>
        public static Collection<ClsServerRequests> colServerRequests = new Collection<ClsServerRequests>();
        /// <summary>
        /// Remembers when the last request to one server was let through, as the base for the 500
        /// ms spacing.
        /// </summary>
        public class ClsServerRequests
        {
            private DateTime pLastRequest = DateTime.Now;
            private string pServerName = string.Empty;
            public DateTime LastRequest
            {
                get { return pLastRequest; }
                set { pLastRequest = value; }
            }
            public string ServerName
            {
                get { return pServerName; }
                set { pServerName = value; }
            }
        }
        /// <summary>
        /// Per-user cache that outlives single sessions: several session IDs can point to one
        /// instance, so all of a user's sessions share its path verdicts, rule verdicts and search
        /// state.
        /// </summary>
        public class ClsCustomSessionVariables
        {
            /// <summary>
            /// Paths found inaccessible, guarded by BadPathLock; a listed path also marks every
            /// path that starts with it as bad.
            /// </summary>
            private List<string> NoAccessPaths = new List<string>();
            private List<string> Goodrules = new List<string>();
            private List<string> Badrules = new List<string>();

            /// <summary>
            /// Session IDs currently mapped to this user; Session_End drops the whole entry when
            /// the last one ends.
            /// </summary>
            private Collection<string> PSessionIDs = new Collection<string>();
            private string UserName;
            private int sErrorCount;
            /// <summary>
            /// Guards NoAccessPaths in AddBadPath and KnownBadPath, and is held across a caller's
            /// iteration through FreezeKnownBadPaths.
            /// </summary>
            private readonly object BadPathLock = new object();
            /// <summary>
            /// Refreshed by GetMySessionVariables; Session_End drops entries idle for 30 minutes,
            /// or idle past the session timeout plus one minute with no table/command pairs left.
            /// </summary>
            private DateTime dtLastAccessed = DateTime.Now;

            readonly DateTime sFirstAccessed = DateTime.Now;

            /// <summary>
            /// Open OLE DB commands with their data tables; Session_End disposes pairs idle longer
            /// than the session timeout plus one minute.
            /// </summary>
            public Collection<TableAndCommand> colTableAndCommand = new Collection<TableAndCommand>();
            public int ErrorCount { get => sErrorCount; set => sErrorCount = value; }
            public DateTime FirstAccessed => sFirstAccessed;

            public DateTime LastAccessed { get => dtLastAccessed; set => dtLastAccessed = value; }
            public string ThisUserName { get => UserName; set => UserName = value; }
            public Collection<string> SessionIDs { get => PSessionIDs; set => PSessionIDs = value; }
            public List<string> AllNoAccessPaths
            {
                get => NoAccessPaths;
                set => NoAccessPaths = value;
            }
            /// <summary>
            /// Per-search records returned by GetThisRequest; locked on itself because requests of
            /// one user can run in parallel.
            /// </summary>
            private Collection<ThisRequest> pTR = new Collection<ThisRequest>();
            public void AddBadPath(string NewPath)
            {
                //waits until the NoAccessPaths is not being iterated
                lock (BadPathLock)
                {
                    NoAccessPaths.Add(NewPath);
                    // Distinct().ToList() builds a new list and reassigns the field, so a list
                    // reference obtained earlier from AllNoAccessPaths does not see this or any
                    // later addition.
                    NoAccessPaths = NoAccessPaths.Distinct().ToList();
                }

            }
            /// <summary>
            /// Monitor is reentrant, so the thread that froze the list can still call AddBadPath
            /// and KnownBadPath; Exit must run on that same thread or it throws
            /// SynchronizationLockException, and each true call needs a matching false call.
            /// </summary>
            public void FreezeKnownBadPaths(bool Freeze)
            {
                //if true, the list with the bad paths is stable for iteration, if false, the list can be manipulted again; the thread that froze it releases it
                if (Freeze) System.Threading.Monitor.Enter(BadPathLock); else System.Threading.Monitor.Exit(BadPathLock);
            }
            /// <summary>
            /// Returns true when TestPath is listed or lies below a listed path; only listed paths
            /// on the same server and share are compared by prefix.
            /// </summary>
            public bool KnownBadPath(string TestPath)
            {
                bool BadPathfound = false;
                lock (BadPathLock)
                {
                    try
                    {
                        if (NoAccessPaths.Contains(TestPath))
                        {
                            BadPathfound = true;
                        }
                        else
                        {
                            //generate filter
                            string[] splits = TestPath.Replace("/", "\\").Split("\\".ToCharArray());
                            // Example: \\srv\share\dir\file splits into "", "", srv, share, dir,
                            // file, giving the filter \\srv\share. A path with fewer than four
                            // segments makes this indexing throw; the outer catch logs it and
                            // false is returned.
                            string filter = "\\\\" + splits[2] + "\\" + splits[3];

                            List<string> SameSharePaths = NoAccessPaths.Where(a => a.StartsWith(filter)).ToList();

                            if (SameSharePaths.Count > 0)
                            {
                                try
                                {
                                    foreach (string Testele in SameSharePaths)
                                    {
                                        // Prefix test: a listed \\srv\share\dir also marks
                                        // \\srv\share\dir\file as bad.
                                        if (TestPath.StartsWith(Testele))
                                        {
                                            BadPathfound = true;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception exx)
                                {
                                    DB.ErrorHandler(exx, "", "in loop", TestPath);
                                }
                            }
                        }
                    }
                    catch (Exception exm)
                    {
                        DB.ErrorHandler(exm, "", "main", TestPath);
                    }
                }
                return BadPathfound;
            }

            public List<string> KnownGoodRules { get => Goodrules; set => Goodrules = value; }
            /// <summary>
            /// Matches by the identity string only, so any rule for the same identity counts; a
            /// null rule or reference is logged and reported as not found.
            /// </summary>
            public bool KnownGoodAuthRule(System.Security.AccessControl.AuthorizationRule rule)
            {
                bool GoodRuleFound = false;
                try
                {
                    if (Goodrules.Contains(rule.IdentityReference.Value))
                    {
                        GoodRuleFound = true;
                    }
                }
                catch (Exception ex)
                {
                    DB.ErrorHandler(ex, "", "good loop", "");
                }
                return GoodRuleFound;
            }
            /// <summary>
            /// Adds the identity string and replaces the field with a new de-duplicated list, so
            /// repeated calls never grow it with copies.
            /// </summary>
            public void AddGoodAuthRule(System.Security.AccessControl.AuthorizationRule rule)
            {
                Goodrules.Add(rule.IdentityReference.Value);
                Goodrules = Goodrules.Distinct().ToList();
            }

            public List<string> KnownBadRules { get => Badrules; set => Badrules = value; }
            /// <summary>
            /// Same identity-string lookup as KnownGoodAuthRule, run against the bad list.
            /// </summary>
            public bool KnownBadAuthRule(System.Security.AccessControl.AuthorizationRule rule)
            {
                bool BadRuleFound = false;
                try
                {
                    if (Badrules.Contains(rule.IdentityReference.Value))
                    {
                        BadRuleFound = true;
                    }
                }
                catch (Exception ex)
                {
                    DB.ErrorHandler(ex, "", "bad loop", "");
                }
                return BadRuleFound;
            }

            public void AddBadAuthRule(System.Security.AccessControl.AuthorizationRule rule)
            {
                Badrules.Add(rule.IdentityReference.Value);
                Badrules = Badrules.Distinct().ToList();
            }

            /// <summary>
            /// Finds or creates the record for one search, keyed by client IP, search terms, tag
            /// and GodMode, so paging through the same search reuses one record and its
            /// SearchResults. A missing or non-numeric startIndex yields 0, and GodMode is set only
            /// by the exact value IsGodMode.
            /// </summary>
            public ThisRequest GetThisRequest(HttpRequest req)
            {
                //get from request
                string SerTerms = string.Empty;
                string stag = string.Empty;
                int iteration = 0;
                bool bGodMode = false;
                if (req.QueryString["searchTerms"] != null) SerTerms = req.QueryString["searchTerms"];
                if (req.QueryString["tag"] != null) stag = req.QueryString["tag"];
                if (req.QueryString["GodMode"] != null && req.QueryString["GodMode"] == "IsGodMode") bGodMode = true;
                if (req.QueryString["startIndex"] != null)
                {
                    int.TryParse(req.QueryString["startIndex"], out iteration);
                }

                ThisRequest NewReq = new ThisRequest
                {
                    ClientIP = req.UserHostAddress,
                    SearchTerms = SerTerms,
                    Tag = stag,
                    GodMode = bGodMode,
                    StartIndex = iteration,
                    LastAccessed = DateTime.Now
                };
                //requests of the same user run in parallel on one list
                lock (pTR)
                {
                    bool boolFound = false;
                    Collection<ThisRequest> removeIt = new Collection<ThisRequest>();
                    foreach (ThisRequest Ele in pTR)
                    {
                        //is it older than 180 sec, if so, prepare the list to delete it
                        if ((DateTime.Now - Ele.LastAccessed).TotalSeconds >= 180)
                        {
                            removeIt.Add(Ele);
                            continue;
                        }
                        if (Ele.ClientIP == req.UserHostAddress &&
                                Ele.SearchTerms == SerTerms &&
                                Ele.Tag == stag &&
                                Ele.GodMode == bGodMode)
                        {
                            // The stored record is refreshed and returned instead of NewReq, so
                            // the caller keeps its earlier SearchResults and Current* fields while
                            // StartIndex takes the new value.
                            Ele.LastAccessed = DateTime.Now;
                            Ele.StartIndex = iteration;
                            NewReq = Ele;
                            boolFound = true;
                            break;
                        }
                    }
                    // Removal waits until after the first loop because a collection cannot change
                    // during foreach; stale entries after the matching one stay until a later
                    // call.
                    foreach (ThisRequest Ele in removeIt)
                    {
                        pTR.Remove(Ele);
                    }
                    if (!boolFound) pTR.Add(NewReq);
                }
                return NewReq;
            }
            /// <summary>
            /// Pairs an open OLE DB command with its result table and the search key it was built
            /// for; Session_End disposes both once LastAccessed is older than the session timeout
            /// plus one minute.
            /// </summary>
            public class TableAndCommand
            {
                readonly DateTime sFirstAccessed = DateTime.Now;
                private System.Data.OleDb.OleDbCommand OLEcmd;
                private System.Data.DataTable MyDataTable;
                private string sTag = string.Empty;
                private string sSearchTerms = string.Empty;
                private int sStartIndex;
                private string sClientIP = string.Empty;
                private DateTime sLastAccessed = DateTime.Now;
                private bool sGodMode;

                public DateTime FirstAccessed => sFirstAccessed;

                public System.Data.OleDb.OleDbCommand CurrentOLECmd { get => OLEcmd; set => OLEcmd = value; }
                public System.Data.DataTable CurrentDataTable { get => MyDataTable; set => MyDataTable = value; }
                public string Tag { get => sTag; set => sTag = value; }
                public string SearchTerms { get => sSearchTerms; set => sSearchTerms = value; }
                public int StartIndex { get => sStartIndex; set => sStartIndex = value; }
                public string ClientIP { get => sClientIP; set => sClientIP = value; }
                public DateTime LastAccessed { get => sLastAccessed; set => sLastAccessed = value; }
                public bool GodMode { get => sGodMode; set => sGodMode = value; }
            }
            /// <summary>
            /// State of one search across pages: its key, the paths already returned, and position
            /// fields set by the caller.
            /// </summary>
            public class ThisRequest
            {
                private string sTag = string.Empty;
                private string sSearchTerms = string.Empty;
                private int sStartIndex;
                private string sClientIP = string.Empty;
                private DateTime sLastAccessed = DateTime.Now;
                private bool sGodMode;
                private Collection<string> SearchResults = new Collection<string>();
                public string Tag { get => sTag; set => sTag = value; }
                public string SearchTerms { get => sSearchTerms; set => sSearchTerms = value; }
                public int StartIndex { get => sStartIndex; set => sStartIndex = value; }
                public string ClientIP { get => sClientIP; set => sClientIP = value; }
                public DateTime LastAccessed { get => sLastAccessed; set => sLastAccessed = value; }
                public bool GodMode { get => sGodMode; set => sGodMode = value; }
                private int PcurrentmaxCnt;
                private string PcurrentServer;
                private string PcurrentShare;
                private int PcurrentStartIndex;

                public int CurrentmaxCnt { get => PcurrentmaxCnt; set => PcurrentmaxCnt = value; }
                public string CurrentServer { get => PcurrentServer; set => PcurrentServer = value; }
                public string CurrentShare { get => PcurrentShare; set => PcurrentShare = value; }
                public int CurrentStartIndex { get => PcurrentStartIndex; set => PcurrentStartIndex = value; }


                /// <summary>
                /// Test-and-add: the first call for a path records it and returns false, and a
                /// repeat returns true, so callers can drop duplicates across pages.
                /// </summary>
                public bool IsInSearchResult(string path)
                {
                    bool bolTestResult = false;
                    if (!SearchResults.Contains(path))
                    {
                        SearchResults.Add(path);
                    }
                    else
                    {
                        bolTestResult = true;
                    }
                    return bolTestResult;
                }
                /// <summary>
                /// Forgets the returned paths, so the next IsInSearchResult calls start over with
                /// false.
                /// </summary>
                public void ClearSearchResults()
                {
                    SearchResults.Clear();
                }
            }
        }
        /// <summary>
        /// Waits until 500 ms have passed since the previous call for the same server name, then
        /// stamps the time. Example: a previous call 200 ms ago gives a 300 ms span, so
        /// TimeToBreathe(300) sleeps; one 420 ms ago gives 80 ms, which TimeToBreathe ignores.
        /// </summary>
        public static void IsItTimeToBreathe(string Servername)
        {
            //try to get this servers object and wait until 500 ms after its last request have passed
            //this is more a failsave, but there is no other known way to prevent to much parallel requests to the servers
            ClsServerRequests NewCSR = new ClsServerRequests
            {
                ServerName = Servername
            };
            lock (colServerRequests)
            {
                bool boolFound = false;
                foreach (ClsServerRequests CSRele in colServerRequests)
                {
                    if (CSRele.ServerName == Servername)
                    {
                        NewCSR = CSRele;
                        boolFound = true;
                        break;
                    }
                }
                if (!boolFound)
                {
                    colServerRequests.Add(NewCSR);
                }
            }
            // break or go
            TimeSpan TSc = NewCSR.LastRequest.AddMilliseconds(500) - DateTime.Now;
            // When the deadline has already passed, the span is negative, its Milliseconds is not
            // positive, and the call goes on without waiting.
            if (TSc.Milliseconds > 0)
            {
                TimeToBreathe(TSc.Milliseconds);
            }
            // Stamped after any wait, so the next caller for this server measures from the moment
            // this request was let through.
            NewCSR.LastRequest = DateTime.Now;
        }

        /// <summary>
        /// Sleeps in steps of 5% of the requested time until the stopwatch passes it. Example: 300
        /// ms gives 15 ms sleeps. A value of 100 ms or less returns at once, and any exception ends
        /// the wait early.
        /// </summary>
        public static void TimeToBreathe(int TimeInMilliseconds)
        {
            try
            {
                if (TimeInMilliseconds > 100)
                {
                    Stopwatch st = new Stopwatch();
                    st.Start();
                    int step = ((TimeInMilliseconds * 5) / 100);
                    do
                    {
                        System.Threading.Thread.Sleep(step);
                    }
                    while (st.ElapsedMilliseconds <= TimeInMilliseconds);
                    st.Stop();
                }
            }
            catch (Exception) { return; }

        }

        void Application_Start(object sender, EventArgs e)
        {
            // Code that runs on application startup
            RouteConfig.RegisterRoutes(System.Web.Routing.RouteTable.Routes);
            BundleConfig.RegisterBundles(System.Web.Optimization.BundleTable.Bundles);

        }

        /// <summary>
        /// Storing a value keeps the session ID fixed for later requests; the call then links this
        /// ID to the user's shared entry or creates one.
        /// </summary>
        protected void Session_Start(object sender, EventArgs e)
        {
            Session["init"] = 1;
            GetMySessionVariables(Session.SessionID);
        }

        /// <summary>
        /// Raised only for in-process session state. Runs two passes under the collection lock: the
        /// first detaches the ended session ID, the second prunes idle table/command pairs and idle
        /// user entries.
        /// </summary>
        protected void Session_End(object sender, EventArgs e)
        {
            lock (colCustomSessionVariables)
            {
                Collection<ClsCustomSessionVariables> toRemove = new Collection<ClsCustomSessionVariables>();
                //removing the CustomSessionVariables and unassigned old pathes

                foreach (ClsCustomSessionVariables ele in colCustomSessionVariables)
                {

                    //if this is the current user - prepare to remove the sesion id
                    if (ele.SessionIDs.Contains(Session.SessionID))
                    {
                        // A user's last ID ends with the entry itself; otherwise only this ID is
                        // detached and the entry stays for the other sessions. The break means
                        // entries after the matching one skip the 30-minute check in this pass.
                        if (ele.SessionIDs.Count <= 1)
                        {
                            toRemove.Add(ele);
                            break;
                        }
                        else
                        {
                            ele.SessionIDs.Remove(Session.SessionID);
                            break;
                        }
                    }
                    else
                    {
                        // Entries of other users idle for more than 30 minutes are dropped as
                        // well, whatever session IDs they still hold.
                        if (ele.LastAccessed < DateTime.Now.AddMinutes(-30))
                        {
                            toRemove.Add(ele);
                        }
                    }
                }
                foreach (ClsCustomSessionVariables ele in toRemove)
                {
                    colCustomSessionVariables.Remove(ele);
                }
                //remove all out of date table\command
                Collection<ClsCustomSessionVariables> colRemovedTAC = new Collection<ClsCustomSessionVariables>();
                foreach (Global.ClsCustomSessionVariables ele in colCustomSessionVariables)
                {
                    Collection<ClsCustomSessionVariables.TableAndCommand> toRemovetable = new Collection<ClsCustomSessionVariables.TableAndCommand>();
                    foreach (ClsCustomSessionVariables.TableAndCommand t in ele.colTableAndCommand)
                    {
                        // Session.Timeout is in minutes; with 20 a pair is dropped after 21
                        // minutes without access.
                        if (t.LastAccessed.AddMinutes(Session.Timeout + 1) < DateTime.Now)
                        {
                            toRemovetable.Add(t);
                        }
                    }
                    foreach (ClsCustomSessionVariables.TableAndCommand t in toRemovetable)
                    {
                        ele.colTableAndCommand.Remove(t);
                        // Removed from the collection before being disposed, so the collection
                        // keeps only live pairs.
                        t.CurrentOLECmd.Dispose();
                        t.CurrentDataTable.Dispose();
                    }
                    // An entry is dropped only when it is idle past the timeout and has no
                    // table/command pairs left.
                    if (ele.LastAccessed.AddMinutes(Session.Timeout + 1) < DateTime.Now && ele.colTableAndCommand.Count() <= 0)
                    {
                        colRemovedTAC.Add(ele);
                    }

                }
                foreach (ClsCustomSessionVariables ele in colRemovedTAC)
                {
                    colCustomSessionVariables.Remove(ele);//removed the session entries older than timeout
                }
            }
        }

        /// <summary>
        /// This follows the Recommendations in https://msdn.microsoft.com/en-us/library/ms972974.aspx#slserialstate, chapter Serializing and Deserializing State.
        /// Normaly, the session variables are overwritten with every new page\session\ajax call.
        /// This class makes the instances of any class persistent and can be used by multiple threads
        /// The definitions of the managed classes is ClsCustomSessionVariables
        /// </summary>
        /// <param name="ThisID">Session.SessionID usually</param>
        /// <returns>ClsCustomSessionVariables</returns>
        public static ClsCustomSessionVariables GetMySessionVariables(string ThisID)
        {
            ClsCustomSessionVariables CurrSesVar = null;
            lock (colCustomSessionVariables)
            {
                // The first entry in collection order that holds this ID or carries the current
                // user's name wins, so an earlier entry matching by name is chosen over a later
                // one holding the ID.
                foreach (ClsCustomSessionVariables Ele in colCustomSessionVariables)
                {
                    //found this session in the collection
                    if (Ele.SessionIDs.Contains(ThisID))
                    {
                        Ele.LastAccessed = DateTime.Now;
                        CurrSesVar = Ele;
                        break;
                    }
                    else
                    {
                        //maybe the same user - then add the new session id and reset last use
                        if (Ele.ThisUserName == HttpContext.Current.User.Identity.Name)
                        {
                            Ele.LastAccessed = DateTime.Now;
                            // Once the ID is added here, later calls with this ID match on the
                            // first test; Session_End detaches it again.
                            Ele.SessionIDs.Add(ThisID);
                            CurrSesVar = Ele;
                            break;
                        }
                    }
                }
                if (CurrSesVar == null)
                {
                    //No session here, create one to set in global variable
                    ClsCustomSessionVariables NewSesVar = new ClsCustomSessionVariables();
                    NewSesVar.SessionIDs.Add(ThisID);
                    // Reads HttpContext.Current, so this method needs a request context, as in
                    // Session_Start or a page.
                    NewSesVar.ThisUserName = HttpContext.Current.User.Identity.Name;
                    colCustomSessionVariables.Add(NewSesVar);
                    CurrSesVar = NewSesVar;
                }
            }
            return CurrSesVar;
        }

    }
}
