/*
 * Checks, as the root user, that the view switcher changes which master page the site renders. The
 * desktop master has the version label and no switcher. The mobile master has a viewport tag and a
 * link back to desktop. The chosen view holds for later requests by the same Browser until the
 * test switches back.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace CyvoVia.Tests
{
    [Collection("site")]
    public class MobileViewTests
    {
        private readonly SiteFixture site;
        public MobileViewTests(SiteFixture site) => this.site = site;

        [Fact]
        public void SwitchingRecordsTheViewAndTheMobileMasterOffersDesktop()
        {
            var root = site.As("root");
            root.Get("/");
            Assert.Contains("ctl00_LabelVersion", root.Html);
            Assert.DoesNotContain("viewSwitcher", root.Html);

            // Browser follows the redirect, so Url ends on the ReturnUrl target, /Config.
            root.Get("/__FriendlyUrls_SwitchView/Mobile?ReturnUrl=%2fConfig");
            Assert.Equal("/Config", root.Url);
            Assert.Contains("Switch to Desktop", root.Html);
            foreach (string page in new[] { "/Config", "/Config.aspx", "/" })
            {
                Assert.Equal(HttpStatusCode.OK, root.Get(page).StatusCode);
                Assert.Contains("name=\"viewport\"", root.Html);
                Assert.DoesNotContain("ctl00_LabelVersion", root.Html);
                Assert.Contains("Mobile view | <a href=\"/__FriendlyUrls_SwitchView/Desktop?ReturnUrl=", root.Html);
                Assert.Contains(">Switch to Desktop</a>", root.Html);
            }
            root.Get("/Config");
            Assert.Contains("IT Search - Config", root.Html);

            // The desktop link's href is taken from the page and HTML-decoded, because its query
            // is entity-encoded in the markup; following it must land back on /Config.
            root.Get(WebUtility.HtmlDecode(Regex.Match(root.Html, "<a href=\"([^\"]*)\">Switch to Desktop").Groups[1].Value));
            Assert.Equal("/Config", root.Url);
            Assert.Contains("ctl00_LabelVersion", root.Html);
            Assert.DoesNotContain("viewSwitcher", root.Html);
        }
    }
}
