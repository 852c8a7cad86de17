/*
 * Drives the Config page as root to add, edit and delete shares (GridView1) and named tags
 * (GridView2), change settings (GridView3) and upload a logo. It then checks the effect on Config
 * and on the home page, including what nobody may see. Its static helpers for unique names, adding
 * rows and editing a grid row are also used by the other test classes. Names are made unique and
 * changed settings are restored in finally blocks, because every test works on the same running
 * site.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace CyvoVia.Tests
{
    [Collection("site")]
    public class ConfigTests
    {
        private readonly SiteFixture site;
        public ConfigTests(SiteFixture site) => this.site = site;

        /// <summary>
        /// Appends the first 8 of the 32 hex digits of a new GUID in "N" format, so "tag" becomes
        /// "tag" plus eight random hex characters.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Root on the Config page, having entered a share.</summary>
        public static Browser AddShare(SiteFixture site, string server, string share, string clientPath, string tags)
        {
            var root = site.As("root");
            root.Get("/Config");
            // Fills the four new-share boxes and presses the add button; the returned browser
            // holds the page that the add produced.
            root.Click("ButtonAddNewShare1", ("TBNew_server0", server), ("TBNew_share0", share), ("TBNew_clientpath0", clientPath), ("TBNew_tags0", tags));
            return root;
        }

        public static Browser AddNamedTag(SiteFixture site, string tag, string name, string description, string group)
        {
            var root = site.As("root");
            root.Get("/Config");
            root.Click("ButtonNewTag", ("TBNew_tag", tag), ("TBNew_displayname", name), ("TBNew_description", description), ("TBNew_ADGroup", group));
            return root;
        }

        /// <summary>Edits the grid row holding cellText: Edit, then its Update link with the row's text boxes set to values (null keeps one).</summary>
        public static void EditRow(Browser b, string grid, string cellText, params string[] values)
        {
            string gridName = b.Name(grid);
            b.PostBack(gridName, b.RowCommand(grid, cellText, "Edit"));
            var boxes = b.EditBoxes(grid);
            // Zip pairs edit boxes with values in order, so values[0] goes to the first box.
            // Surplus boxes or values are dropped, and null values leave their box out of the
            // post.
            var changes = boxes.Zip(values).Where(p => p.Second != null).ToArray();
            // Finds the Update link by its __doPostBack target, which contains $grid$ and is
            // HTML-encoded with &#39;. With no match the target is an empty string.
            string update = System.Text.RegularExpressions.Regex.Match(b.Html, @"__doPostBack\(&#39;([^&]*\$" + grid + @"\$[^&]*)&#39;,&#39;&#39;\)"">Update<").Groups[1].Value;
            b.PostBack(update, "", changes);
        }

        [Fact]
        public void ShareIsAddedEditedAndDeleted()
        {
            string server = Unique("srv");
            var root = AddShare(site, server, "docs", @"\\files\docs", "sales");
            Assert.Contains(">" + server + "<", root.Html);
            Assert.Contains(@">\\files\docs<", root.Html);

            // Judging by the row asserted below, the second box is the share and the fourth the
            // tags; the client path is left as it was.
            EditRow(root, "GridView1", server, null, "archive", null, "sales,finance");
            root.Get("/Config");
            // The Delete command is read from the freshly loaded page, then posted after the
            // edited row has been checked.
            string row = root.RowCommand("GridView1", server, "Delete");
            Assert.Matches(">" + server + "</td><td>archive</td><td>[^<]*</td><td>sales,finance<", root.Html);

            root.PostBack(root.Name("GridView1"), row);
            // The server must be gone both from the postback page and from a new load of Config.
            Assert.DoesNotContain(server, root.Html);
            root.Get("/Config");
            Assert.DoesNotContain(server, root.Html);
        }

        [Fact]
        public void NamedTagIsAddedEditedAndDeleted()
        {
            string tag = Unique("tag");
            var root = AddNamedTag(site, tag, "Sales files", "All of sales", "salesgroup");
            Assert.Matches(">" + tag + "</td><td>Sales files</td><td>All of sales</td><td>salesgroup<", root.Html);

            EditRow(root, "GridView2", tag, null, "Sales archive", null, "archivegroup");
            Assert.Matches(">" + tag + "</td><td>Sales archive</td><td>All of sales</td><td>archivegroup<", root.Html);

            root.PostBack(root.Name("GridView2"), root.RowCommand("GridView2", tag, "Delete"));
            Assert.DoesNotContain(tag, root.Html);
        }

        [Fact]
        public void ChangedTitleShowsOnTheHomePage()
        {
            var root = site.As("root");
            root.Get("/Config");
            // The finally block writes back "IT Search", the title that the other tests assert.
            EditRow(root, "GridView3", "Title", "Shares Search");
            try
            {
                root.Get("/");
                Assert.Matches(@"<title>\s*Shares Search\s*</title>", root.Html);
                Assert.Contains(">Shares Search<", root.Html);
            }
            finally
            {
                root.Get("/Config");
                EditRow(root, "GridView3", "Title", "IT Search");
            }
        }

        [Fact]
        public void PlainUserGetsNoConfigPanel()
        {
            var nobody = site.As("nobody");
            // Config still answers 200 to nobody, but without any grid, new-share box or validate
            // button.
            Assert.Equal(HttpStatusCode.OK, nobody.Get("/Config").StatusCode);
            Assert.Contains("IT Search - Config", nobody.Html);
            Assert.DoesNotContain("TBNew_server0", nobody.Html);
            Assert.DoesNotContain("GridView", nobody.Html);
            Assert.DoesNotContain("ButtonValidate", nobody.Html);
        }

        [Fact]
        public void LogoIsUploadedShownRefusedAndDeleted()
        {
            // Minimal JPEG bytes: start-of-image marker, a JFIF APP0 header and an end-of-image
            // marker.
            byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 0xFF, 0xD9 };
            var root = site.As("root");
            root.Get("/Config");
            root.Upload("ButtonUploadLogo", "FileUploadLogo", new byte[] { 1, 2, 3 }, "text/plain");
            Assert.Contains("Upload status: Only JPEG files are accepted!", root.Html);

            root.Upload("ButtonUploadLogo", "FileUploadLogo", jpeg, "image/jpeg");
            root.Get("/");
            Assert.Contains("src=\"Resources/logo.jpg\"", root.Html);
            // The served logo must equal the uploaded bytes exactly.
            Assert.Equal(jpeg, root.Get("/Resources/logo.jpg").Content.ReadAsByteArrayAsync().Result);

            root.Get("/Config");
            root.Click("ButtonDeleteLogo");
            root.Get("/");
            Assert.DoesNotContain("logo.jpg", root.Html);
        }

        [Fact]
        public void HomePageListsTagsAndNamedTagsByGroup()
        {
            string plain = Unique("plain"), open = Unique("open"), closed = Unique("closed");
            // The space after the second comma must still yield the tag closed, as the links below
            // require.
            AddShare(site, Unique("srv"), "docs", @"\\files\docs", plain + "," + open + ", " + closed);
            AddNamedTag(site, open, "Open files", "Everyone's files", "nogroup");
            AddNamedTag(site, closed, "Closed files", "Only for root", "root");

            // nobody sees plain as a raw tag link and open by its display name, with the
            // apostrophe encoded, but nothing of closed; root sees all three.
            var nobody = site.As("nobody");
            nobody.Get("/");
            Assert.Contains("href=\"./Provider.aspx?tag=" + plain + "\">" + plain + "</a>", nobody.Html);
            Assert.Contains("href=\"./Provider.aspx?tag=" + open + "\">Open files</a></td><td>Everyone&#39;s files<", nobody.Html);
            Assert.DoesNotContain(closed, nobody.Html);

            var root = site.As("root");
            root.Get("/");
            Assert.Contains("?tag=" + plain + "\"", root.Html);
            Assert.Contains("?tag=" + open + "\"", root.Html);
            Assert.Contains("href=\"./Provider.aspx?tag=" + closed + "\">Closed files</a></td><td>Only for root<", root.Html);
        }
    }
}
