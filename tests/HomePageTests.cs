/*
 * Checks that the site challenges requests without credentials, and how the home page differs
 * between the administrator root and the plain user nobody.
 */
using System.Net;
using Xunit;

namespace CyvoVia.Tests
{
    [Collection("site")]
    public class HomePageTests
    {
        private readonly SiteFixture site;
        public HomePageTests(SiteFixture site) => this.site = site;

        [Fact]
        public void NoCredentialsGetABasicChallenge()
        {
            // A bare HttpClient sends no Authorization header, so the site must answer 401 with
            // exactly one WWW-Authenticate challenge, of scheme Basic.
            var response = new System.Net.Http.HttpClient().GetAsync(site.BaseUrl + "/").Result;
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("Basic", Assert.Single(response.Headers.WwwAuthenticate).Scheme);
        }

        [Fact]
        public void AdministratorSeesGodModeColumnsMenusAndVersion()
        {
            var root = site.As("root");
            Assert.Equal(HttpStatusCode.OK, root.Get("/").StatusCode);
            Assert.Matches(@"<title>\s*IT Search\s*</title>", root.Html);
            Assert.Contains("href=\"./Provider.aspx?GodMode=enabled\"", root.Html);
            Assert.Contains("<th scope=\"col\">Named Tag</th>", root.Html);
            Assert.Contains("<th scope=\"col\">Tag</th>", root.Html);
            Assert.Contains("href=\"Config\"", root.Html);
            Assert.Contains("href=\"ErrorLogViewer\"", root.Html);
            Assert.Contains("href=\"ActiveUsers\"", root.Html);
            Assert.Matches(@"Version \d+\.\d+\.\d+\.\d+ - Copyright", root.Text);
            Assert.Contains("id=\"ctl00_HyperLinkVersion\" href=\"https://www.product-home.example\"", root.Html);
        }

        [Fact]
        public void PlainUserSeesNoGodModeNoTagColumnsAndNoAdminMenu()
        {
            var nobody = site.As("nobody");
            Assert.Equal(HttpStatusCode.OK, nobody.Get("/").StatusCode);
            Assert.Matches(@"<title>\s*IT Search\s*</title>", nobody.Html);
            Assert.Matches(@"Version \d+\.\d+\.\d+\.\d+ - Copyright", nobody.Text);
            // nobody's page must not mention GodMode anywhere, nor show the Named Tag column or
            // the admin links.
            Assert.DoesNotContain("GodMode", nobody.Html);
            Assert.DoesNotContain("Named Tag", nobody.Html);
            Assert.DoesNotContain("href=\"Config\"", nobody.Html);
            Assert.DoesNotContain("href=\"ErrorLogViewer\"", nobody.Html);
        }
    }
}
