/*
 * Exercises the OpenSearch side of the site: the .osdx provider download for a tag, and the XML
 * feed from Search.aspx that finds files of registered shares by name, content and syntax filters.
 * Each test instance builds a fresh folder of four known files under /tmp and registers it as a
 * share with a unique tag. The default feed query names that tag, so the expected hits are exactly
 * these files. Searches run as root with GodMode=IsGodMode, and the response is parsed as XML into
 * its item elements.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace CyvoVia.Tests
{
    [Collection("site")]
    public class SearchTests
    {
        private readonly SiteFixture site;
        private readonly string share, tag;

        /// <summary>A share \\tmp\SHARE (the folder /tmp/SHARE) with four files, entered with its own tag.</summary>
        public SearchTests(SiteFixture site)
        {
            this.site = site;
            share = ConfigTests.Unique("share");
            tag = ConfigTests.Unique("tag");
            // The folder must exist before the share is added, so the index sees the files.
            MakeShare(share);
            ConfigTests.AddShare(site, "tmp", share, "P:", tag);
        }

        /// <summary>
        /// The layout counted by later asserts is three files at the top, one in the single
        /// subfolder "sub", and four in all. Sizes differ so size filters can split them. old.txt
        /// is back-dated so date filters can single it out.
        /// </summary>
        public static string MakeShare(string share)
        {
            string folder = Path.Combine("/tmp", share);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // 26 characters, which is the enclosure length the feed must report.
            File.WriteAllText(Path.Combine(folder, "report.txt"), "quarterly figures of sales");
            File.WriteAllText(Path.Combine(folder, "sub", "notes.md"), "minutes of the meeting, the report attached");
            // 20000 bytes, far larger than the other three files, for the size filters.
            File.WriteAllText(Path.Combine(folder, "data.bin"), new string('x', 20000));
            File.WriteAllText(Path.Combine(folder, "old.txt"), "an old letter");
            File.SetLastWriteTimeUtc(Path.Combine(folder, "old.txt"), new DateTime(2020, 6, 1, 0, 0, 0, DateTimeKind.Utc));
            return folder;
        }

        private XElement[] Search(string terms, string query = null, Browser browser = null)
        {
            browser ??= site.As("root");
            // Without a query, the default narrows to this instance's tag and asks for up to ten
            // hits from the first; terms are escaped so quotes, colons and '<' survive in the URL.
            browser.Get("/Search.aspx?GodMode=IsGodMode&" + (query ?? "tag=" + tag + "&count=10&startIndex=1") + "&searchTerms=" + Uri.EscapeDataString(terms));
            return XDocument.Parse(browser.Html).Descendants("item").ToArray();
        }

        /// <summary>The text of these elements of the downloaded .osdx, or the template of its Url.</summary>
        private static string[] Osdx(Browser browser, params string[] names)
        {
            XElement osdx = XDocument.Parse(browser.Html).Root;
            // The Url element carries its data in a template attribute, and the other elements
            // carry it as text. The lookup uses the root's namespace, since the .osdx elements are
            // namespaced.
            return names.Select(n => osdx.Element(osdx.Name.Namespace + n)).Select(e => (string)e.Attribute("template") ?? e.Value).ToArray();
        }

        private string[] Titles(string terms) => Search(terms).Select(i => (string)i.Element("title")).OrderBy(t => t).ToArray();

        [Fact]
        public void NamedTagProviderPointsExplorerAtTheSearchFeed()
        {
            ConfigTests.AddNamedTag(site, tag, "Team files", "The team's share", "");
            var root = site.As("root");
            var response = root.Get("/Provider.aspx?tag=" + tag);
            Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("ITSearchProvider" + tag + ".osdx", response.Content.Headers.ContentDisposition.FileName);
            Assert.Equal(new[] { "IT Search - Team files", "The team's share", tag }, Osdx(root, "ShortName", "Description", "Tags"));
            // In the raw XML the ampersands of the template appear as &amp;.
            Assert.Contains("template=\"" + site.BaseUrl + "/Search.aspx?tag=" + tag + "&amp;searchTerms={searchTerms}&amp;count=1&amp;startIndex={startIndex}\"", root.Html);

            // Markup characters of a tag and its names stay text, and the tag stays one value of the feed's URL.
            ConfigTests.AddNamedTag(site, tag + "&d", "R&D files", "Research & development", "");
            root.Get("/Provider.aspx?tag=" + Uri.EscapeDataString(tag + "&d"));
            Assert.Equal(new[] { "IT Search - R&D files", "Research & development", tag + "&d" }, Osdx(root, "ShortName", "Description", "Tags"));
            // Decoded, the '&' inside the tag is percent-encoded as %26, so it stays part of the
            // tag value instead of starting a new parameter.
            Assert.Equal(site.BaseUrl + "/Search.aspx?tag=" + tag + "%26d&searchTerms={searchTerms}&count=1&startIndex={startIndex}", Osdx(root, "Url").Single());

            // GodMode yields its own provider file and a template with no tag.
            Assert.Equal("ITSearchProviderGodMode.osdx", root.Get("/Provider.aspx?GodMode=enabled").Content.Headers.ContentDisposition.FileName);
            Assert.Contains("<ShortName>IT Search - God Mode</ShortName>", root.Html);
            Assert.Contains("template=\"" + site.BaseUrl + "/Search.aspx?GodMode=IsGodMode&amp;searchTerms=", root.Html);
        }

        [Fact]
        public void FeedFindsByNameAndContentWithClientPathLinks()
        {
            // report.txt matches by name and sub/notes.md by its content ("the report attached").
            var items = Search("report");
            Assert.Equal(new[] { "notes.md", "report.txt" }, items.Select(i => (string)i.Element("title")).OrderBy(t => t));
            var report = items.Single(i => (string)i.Element("title") == "report.txt");
            Assert.Equal("file:///P:/report.txt", (string)report.Element("link"));
            Assert.Equal("quarterly figures of sales", (string)report.Element("description"));
            var enclosure = report.Element("enclosure");
            Assert.Equal("file:///P:/report.txt", (string)enclosure.Attribute("url"));
            // The enclosure length is the file's size, 26 bytes for "quarterly figures of sales".
            Assert.Equal("26", (string)enclosure.Attribute("length"));
            Assert.Equal("text/plain", (string)enclosure.Attribute("type"));
            // The file was written moments ago, so its date must fall within the last day.
            Assert.True(DateTime.Parse((string)report.Element("pubDate")) > DateTime.Now.AddDays(-1));
            Assert.Equal("file:///P:/sub/notes.md", (string)items.Single(i => (string)i.Element("title") == "notes.md").Element("link"));
        }

        [Fact]
        public void QuotedTermMatchesTheFileName()
        {
            // With quotes, notes.md, which has "report" only in its content, is no longer
            // returned.
            Assert.Equal(new[] { "report.txt" }, Titles("\"report\""));
        }

        [Fact]
        public void SyntaxFiltersNarrowTheHits()
        {
            // Only data.bin at 20000 bytes counts as small; the three text files of a few dozen
            // bytes count as tiny.
            Assert.Equal(new[] { "data.bin" }, Titles("size:small"));
            Assert.Equal(new[] { "notes.md", "old.txt", "report.txt" }, Titles("size:tiny"));
            Assert.Equal(new[] { "old.txt", "report.txt" }, Titles("type:txt"));
            Assert.Equal(new[] { "notes.md" }, Titles("name:notes"));
            Assert.Equal(new[] { "notes.md" }, Titles("folderpath:sub"));
            // Only old.txt, back-dated in MakeShare, lies before the bound; the next line checks
            // the other three, freshly written, against this year.
            Assert.Equal(new[] { "old.txt" }, Titles("datemodified:<2021-01-01"));
            Assert.Equal(new[] { "data.bin", "notes.md", "report.txt" }, Titles("datemodified:this year"));
            // The kind filter and the word "figures" must both hold, leaving report.txt.
            Assert.Equal(new[] { "report.txt" }, Titles("kind:document figures"));
        }

        [Fact]
        public void PagesWithCountAndStartIndex()
        {
            var root = site.As("root");
            // Both requests use empty terms and one item each; start index 1 and 2 must give
            // different files.
            string first = (string)Assert.Single(Search("", "tag=" + tag + "&count=1&startIndex=1", root)).Element("title");
            string second = (string)Assert.Single(Search("", "tag=" + tag + "&count=1&startIndex=2", root)).Element("title");
            Assert.NotEqual(first, second);
            // With no count in the query, the feed returns no items even though "report" matches.
            Assert.Empty(Search("report", "tag=" + tag + "&startIndex=1"));
        }

        [Fact]
        public void QueriesToOneServerAreHalfASecondApart()
        {
            var root = site.As("root");
            Search("report", null, root);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Search("figures", null, root);
            // The second query to the same server must be held back; the assertion accepts 300 ms
            // as the lower bound.
            Assert.True(watch.ElapsedMilliseconds >= 300, "the next query came after " + watch.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void TagNarrowsToItsSharesAndMissingFolderGivesNoItems()
        {
            string other = ConfigTests.Unique("share"), otherTag = ConfigTests.Unique("tag");
            MakeShare(other);
            // budget.txt exists only in the second share, so it shows which tag a hit came from.
            File.WriteAllText(Path.Combine("/tmp", other, "budget.txt"), "the report of the budget");
            ConfigTests.AddShare(site, "tmp", other, "Q:", otherTag);
            Assert.Equal(new[] { "budget.txt", "notes.md", "report.txt" }, Search("report", "tag=" + otherTag + "&count=10&startIndex=1").Select(i => (string)i.Element("title")).OrderBy(t => t));
            Assert.All(Search("report", "tag=" + otherTag + "&count=10&startIndex=1"), i => Assert.StartsWith("file:///Q:/", (string)i.Element("link")));
            // The default query names the first tag, so the second share's file must not leak into
            // it.
            Assert.DoesNotContain("budget.txt", Titles("report"));

            string missingTag = ConfigTests.Unique("tag");
            // This share's folder is never created, so its tag must yield an empty feed.
            ConfigTests.AddShare(site, "tmp", ConfigTests.Unique("missing"), "M:", missingTag);
            Assert.Empty(Search("report", "tag=" + missingTag + "&count=10&startIndex=1"));
        }

        [Fact]
        public void ValidateReportsSharesAndTheirIndex()
        {
            ConfigTests.AddShare(site, "", "noserver", "N:", "");
            ConfigTests.AddShare(site, "files.example.org", "docs", "F:", "");
            var root = ConfigTests.AddShare(site, "tmp", ConfigTests.Unique("share"), "", "");
            // Validation covers every configured share, including those added in other tests.
            root.Click("ButtonValidate");
            string text = root.Text;
            Assert.Contains("\\\\tmp\\" + share + " ...", text);
            // The match starts at this share's line so the counts belong to it. One first-level
            // directory is "sub", three files sit at the top, and four index entries include
            // sub/notes.md.
            Assert.Matches("discovered first level directories: 1 and files: 3[\\s\\S]*known index entries: 4", text.Substring(text.IndexOf("\\\\tmp\\" + share)));
            Assert.Contains("...client path field is empty", text);
            Assert.Contains("...error: server name seems to be a FQDN", text);
            Assert.Contains("...server field is empty", text);
            Assert.Contains("validation finished...", text);
        }
    }
}
