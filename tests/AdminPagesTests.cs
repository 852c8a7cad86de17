/*
 * Tests the error log viewer, the active users list and the PRTG monitoring XML, using browsers
 * signed in as root or as nobody. Errors are produced by adding a share whose folder does not
 * exist and searching it in GodMode; the site then logs the failed search. Settings such as
 * ViewLimit and Validation Interval are changed on the Config page's GridView3. They are put back
 * in finally blocks, because the server and its configuration outlive each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace CyvoVia.Tests
{
    /// <summary>
    /// Shares the SiteFixture with the other classes of the "site" collection, so xUnit runs them
    /// one at a time against the same server state.
    /// </summary>
    [Collection("site")]
    public class AdminPagesTests
    {
        private readonly SiteFixture site;
        public AdminPagesTests(SiteFixture site) => this.site = site;

        /// <summary>Searches (GodMode) a share whose folder is missing, which logs an error; returns the share's name.</summary>
        private string FailingSearch(Browser browser)
        {
            // Unique names stop shares and tags left by other tests from matching this one; no
            // folder is made for this share, so searching it fails.
            string share = ConfigTests.Unique("missing"), tag = ConfigTests.Unique("tag");
            ConfigTests.AddShare(site, "tmp", share, "M:", tag);
            Search(browser, tag);
            return share;
        }

        private static void Search(Browser browser, string tag) =>
            browser.Get("/Search.aspx?GodMode=IsGodMode&tag=" + tag + "&searchTerms=report&count=10&startIndex=1");

        /// <summary>
        /// Takes the first table whose id contains the grid's name, up to its first closing tag. It
        /// counts &lt;tr&gt; followed by &lt;td&gt;, so header rows, which open with &lt;th&gt;,
        /// are not counted. A grid that renders no table gives an empty match and 0.
        /// </summary>
        private static int Rows(Browser b, string grid) =>
            Regex.Matches(Regex.Match(b.Html, "<table[^>]*id=\"[^\"]*" + grid + "\"[\\s\\S]*?</table>").Value, "<tr>\\s*<td").Count;

        /// <summary>
        /// EditRow gets a single value, which goes to the first edit box of the row whose text
        /// holds subParameter.
        /// </summary>
        private static void SetSetting(Browser root, string subParameter, string value)
        {
            root.Get("/Config");
            ConfigTests.EditRow(root, "GridView3", subParameter, value);
        }

        [Fact]
        public void ErrorLogShowsClearsRefreshesAndIsCapped()
        {
            var root = site.As("root");
            string share = FailingSearch(root);
            root.Get("/ErrorLogViewer");
            Assert.Contains("new TC in found", root.Html);
            // The logged message carries the Scope clause of the failed query, HTML-encoded, so
            // the quotes appear as &#39;.
            Assert.Contains("Scope = &#39;file://tmp/" + share + "/&#39;", root.Html);

            root.Click("ButtonErrorLogClear");
            Assert.Equal(0, Rows(root, "GridView4"));

            // The refresh button reloads the grid, which now holds just the one error logged since
            // the clear.
            share = FailingSearch(site.As("root"));
            root.Click("ButtonRefreshErrorLog0");
            Assert.Equal(1, Rows(root, "GridView4"));
            Assert.Contains("file://tmp/" + share + "/", root.Html);

            // Two entries now exist. With ViewLimit 1 the viewer shows one, and once ViewLimit is
            // back at 50 it shows both.
            FailingSearch(site.As("root"));
            SetSetting(root, "ViewLimit", "1");
            // The finally block restores ViewLimit even if the assertion fails, since later tests
            // see the same setting.
            try
            {
                root.Get("/ErrorLogViewer");
                Assert.Equal(1, Rows(root, "GridView4"));
            }
            finally
            {
                SetSetting(root, "ViewLimit", "50");
            }
            root.Get("/ErrorLogViewer");
            Assert.Equal(2, Rows(root, "GridView4"));

            // A plain user still gets the page, but without the grid or either button.
            var nobody = site.As("nobody");
            nobody.Get("/ErrorLogViewer");
            Assert.DoesNotContain("GridView4", nobody.Html);
            Assert.DoesNotContain("ButtonErrorLogClear", nobody.Html);
            Assert.DoesNotContain("ButtonRefreshErrorLog0", nobody.Html);
        }

        [Fact]
        public void ActiveUsersListsSearchesAndClearsSessions()
        {
            string share = ConfigTests.Unique("share"), tag = ConfigTests.Unique("tag");
            // Unlike FailingSearch, this share gets a folder, so both users' searches reach the
            // index stub.
            SearchTests.MakeShare(share);
            ConfigTests.AddShare(site, "tmp", share, "P:", tag);
            var root = site.As("root");
            root.Get("/Search.aspx?GodMode=IsGodMode&tag=" + tag + "&searchTerms=budget&count=10&startIndex=1");
            var nobody = site.As("nobody");
            nobody.Get("/Search.aspx?tag=" + tag + "&searchTerms=letters&count=10&startIndex=1");

            root.Get("/ActiveUsers");
            // Root's row must hold its own tag and terms, while nobody's search shows up as a
            // separate row.
            string row = root.Row("GridView1", "root");
            Assert.Contains(tag, row);
            Assert.Contains("budget", row);
            Assert.Contains("True", row);
            Assert.Contains("<td>nobody</td>", root.Html);

            // ClearSession on nobody's row removes only that row; root's row remains.
            root.PostBack(root.Name("GridView1"), root.RowCommand("GridView1", "nobody", "ClearSession"));
            Assert.DoesNotContain("<td>nobody</td>", root.Html);
            Assert.Contains("<td>root</td>", root.Html);

            // A fresh request from nobody brings its row back once the list is refreshed.
            nobody.Get("/Search.aspx?tag=" + tag + "&searchTerms=letters&count=10&startIndex=1");
            root.Click("ButtonRefresh");
            Assert.Contains("<td>nobody</td>", root.Html);

            root.Click("ButtonClearAll");
            Assert.Equal(0, Rows(root, "GridView1"));
        }

        /// <summary>
        /// Single throws when the channel is missing or repeated, so a renamed or doubled channel
        /// fails the test rather than giving a wrong value.
        /// </summary>
        private static XElement Channel(XDocument prtg, string name) =>
            prtg.Root.Elements("result").Single(r => (string)r.Element("channel") == name);

        /// <summary>
        /// The XElement cast to int throws FormatException if the value text is not an integer.
        /// </summary>
        private static int Value(XDocument prtg, string name) => (int)Channel(prtg, name).Element("value");

        private XDocument Monitoring(Browser b)
        {
            // The page body is parsed as XML, so any HTML or error page fails in XDocument.Parse.
            b.Get("/PRTGMonitoring.aspx");
            return XDocument.Parse(b.Html);
        }

        [Fact]
        public void MonitoringCountsUsersErrorsTagsAndTargets()
        {
            string tag = ConfigTests.Unique("tag");
            ConfigTests.AddShare(site, "tmp", ConfigTests.Unique("missing"), "M:", tag);
            var root = site.As("root");
            // The error log and all sessions are cleared first. The counts below then reflect only
            // this test's two browsers and its one failed search.
            root.Get("/ErrorLogViewer");
            root.Click("ButtonErrorLogClear");
            root.Get("/ActiveUsers");
            root.Click("ButtonClearAll");
            Search(root, tag);
            site.As("nobody").Get("/");

            var prtg = Monitoring(root);
            Assert.Equal(2, Value(prtg, "Total users active"));
            Assert.Equal(1, Value(prtg, "Total active keywords"));
            Assert.Equal(2, Value(prtg, "Total sessions / results"));
            Assert.Equal(1, Value(prtg, "Total Errors for active users"));
            Assert.Equal(1, Value(prtg, "Total Errors in Log for today"));
            // Tag and target totals are compared with the Config grids rather than fixed numbers,
            // because other tests keep adding rows there.
            root.Get("/Config");
            Assert.Equal(Rows(root, "GridView2"), Value(prtg, "Total named TAGs"));
            Assert.Equal(Rows(root, "GridView1"), Value(prtg, "Total search targets"));
        }

        [Fact]
        public void MonitoringReportsTheValidationAndRevalidatesWhenStale()
        {
            var root = site.As("root");
            root.Get("/Config");
            // Deletes the first row until no share is left, so validation sees only the shares
            // added below. The loop re-counts after each delete, relying on PostBack leaving the
            // new page in root.Html.
            while (Rows(root, "GridView1") > 0)
            {
                root.PostBack(root.Name("GridView1"), "Delete$0");
            }
            string share = ConfigTests.Unique("share");
            SearchTests.MakeShare(share);
            ConfigTests.AddShare(site, "tmp", share, "P:", "");
            try
            {
                // With interval 0, the existing share with a client path reports status 1, no Text
                // element, an age of 0 and a LimitMaxError equal to the interval.
                SetSetting(root, "Validation Interval", "0");
                var prtg = Monitoring(root);
                Assert.Equal(1, Value(prtg, "Validation Status"));
                Assert.Null(prtg.Root.Element("Text"));
                Assert.Equal(0, Value(prtg, "Validation age (minutes)"));
                Assert.Equal(0, (int)Channel(prtg, "Validation age (minutes)").Element("LimitMaxError"));

                // The same share entered again without a client path gives status 2 and a text
                // naming the UNC path.
                ConfigTests.AddShare(site, "tmp", share, "", "");
                prtg = Monitoring(root);
                Assert.Equal(2, Value(prtg, "Validation Status"));
                Assert.Equal(@"\\tmp\" + share + " client path not set", (string)prtg.Root.Element("Text"));

                // With 1440, the share whose folder is missing still leaves status 2, not 3;
                // "daily" gives the same limit of 1440.
                SetSetting(root, "Validation Interval", "1440");
                string missing = ConfigTests.Unique("missing");
                ConfigTests.AddShare(site, "tmp", missing, "M:", "");
                prtg = Monitoring(root);
                Assert.Equal(2, Value(prtg, "Validation Status"));
                Assert.Equal(1440, (int)Channel(prtg, "Validation age (minutes)").Element("LimitMaxError"));
                SetSetting(root, "Validation Interval", "daily");
                prtg = Monitoring(root);
                Assert.Equal(2, Value(prtg, "Validation Status"));
                Assert.Equal(1440, (int)Channel(prtg, "Validation age (minutes)").Element("LimitMaxError"));

                // Back at 0, the next call sees the missing folder: status 3 and a connection
                // issue text.
                SetSetting(root, "Validation Interval", "0");
                prtg = Monitoring(root);
                Assert.Equal(3, Value(prtg, "Validation Status"));
                Assert.Contains(@"\\tmp\" + missing + " connection issue", (string)prtg.Root.Element("Text"));
            }
            finally
            {
                SetSetting(root, "Validation Interval", "1440");
            }
        }
    }
}
