using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyvoVia.Tests
{
    /// <summary>Starts serve.sh (the built site) on a free port with a fresh database, and stops it after.
    /// The site's own database and logo wait in App_Data meanwhile and are put back after.</summary>
    public class SiteFixture : IDisposable
    {
        public string Root { get; }
        public string BaseUrl { get; }
        private readonly Process server;
        private readonly string database, resources;

        public SiteFixture()
        {
            Root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "serve.sh")))
            {
                Root = Path.GetDirectoryName(Root);
            }
            database = Path.Combine(Root, "src", "App_Data", "sqlconfig.db");
            resources = Path.Combine(Root, "src", "Resources");
            if (File.Exists(database)) File.Move(database, Kept(database));
            if (Directory.Exists(resources)) Directory.Move(resources, Kept(resources));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            server = Process.Start(new ProcessStartInfo("bash", $"serve.sh {port}") { WorkingDirectory = Root });
            // The first visit of the home page, as the first user's, makes the database.
            for (var until = DateTime.Now.AddSeconds(90); ; Thread.Sleep(500))
            {
                try
                {
                    if (As("root").Get("/").StatusCode == HttpStatusCode.OK) break;
                }
                catch (AggregateException) when (DateTime.Now < until) { }
            }
        }

        public Browser As(string user) => new Browser(BaseUrl, user);

        private string Kept(string path) => Path.Combine(Root, "src", "App_Data", Path.GetFileName(path) + ".kept");

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            if (!server.WaitForExit(15000)) server.Kill(true);
            File.Delete(database);
            if (Directory.Exists(resources)) Directory.Delete(resources, true);
            if (File.Exists(Kept(database))) File.Move(Kept(database), database);
            if (Directory.Exists(Kept(resources))) Directory.Move(Kept(resources), resources);
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }

    /// <summary>One signed-in user with a cookie jar, posting forms back the way a browser does.</summary>
    public class Browser
    {
        private readonly HttpClient client;
        public string Html { get; private set; }
        public string Url { get; private set; }

        public Browser(string baseUrl, string user)
        {
            client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(baseUrl) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x")));
        }

        public HttpResponseMessage Get(string url) => Read(client.GetAsync(url).Result);

        /// <summary>Follows redirects with the credentials (HttpClient drops them on its own redirects) and reads the page.</summary>
        private HttpResponseMessage Read(HttpResponseMessage response)
        {
            while (response.StatusCode == HttpStatusCode.Found)
            {
                response = client.GetAsync(new Uri(response.RequestMessage.RequestUri, response.Headers.Location)).Result;
            }
            Html = response.Content.ReadAsStringAsync().Result;
            Url = response.RequestMessage.RequestUri.PathAndQuery;
            return response;
        }

        /// <summary>The form's hidden and text fields, with the values given; a name is matched by its ending $id.</summary>
        public Dictionary<string, string> Fields(params (string Id, string Value)[] values)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(Html, "<input[^>]*>"))
            {
                string type = Attribute(input.Value, "type") ?? "text";
                string name = Attribute(input.Value, "name");
                if (name != null && (type == "hidden" || type == "text")) fields[name] = WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? "");
            }
            foreach (var (id, value) in values) fields[Name(id)] = value;
            return fields;
        }

        public string Name(string id)
        {
            var match = Regex.Matches(Html, "(?:name=\"|__doPostBack\\(&#39;)([^\"&]*)[\"&]").Select(m => m.Groups[1].Value).FirstOrDefault(n => n == id || n.EndsWith("$" + id));
            Assert.True(match != null, "no field " + id);
            return match;
        }

        /// <summary>Clicks the submit button with this id, after filling in the given fields.</summary>
        public HttpResponseMessage Click(string buttonId, params (string, string)[] values)
        {
            var fields = Fields(values);
            string name = Name(buttonId);
            fields[name] = Attribute(Regex.Match(Html, "<input[^>]*name=\"" + Regex.Escape(name) + "\"[^>]*>").Value, "value");
            return Post(new FormUrlEncodedContent(fields));
        }

        /// <summary>Follows a __doPostBack link, such as a GridView's Edit$0.</summary>
        public HttpResponseMessage PostBack(string target, string argument, params (string, string)[] values)
        {
            var fields = Fields(values);
            fields["__EVENTTARGET"] = target;
            fields["__EVENTARGUMENT"] = argument;
            return Post(new FormUrlEncodedContent(fields));
        }

        /// <summary>Posts the form with a file in the FileUpload of this id, as a click on the button of that id.</summary>
        public HttpResponseMessage Upload(string buttonId, string fileId, byte[] file, string contentType)
        {
            var content = new MultipartFormDataContent();
            foreach (var field in Fields()) content.Add(new StringContent(field.Value), field.Key);
            string button = Name(buttonId);
            content.Add(new StringContent("x"), button);
            var part = new ByteArrayContent(file);
            part.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            content.Add(part, Name(fileId), "upload" + (contentType == "image/jpeg" ? ".jpg" : ".txt"));
            return Post(content);
        }

        /// <summary>The grid row that holds this cell text.</summary>
        public string Row(string grid, string cellText)
        {
            string table = Regex.Match(Html, "<table[^>]*id=\"[^\"]*" + grid + "\"[\\s\\S]*?</table>").Value;
            string row = Regex.Matches(table, "<tr[\\s\\S]*?</tr>").Select(m => m.Value).FirstOrDefault(r => r.Contains(">" + cellText + "<") || r.Contains("value=\"" + cellText + "\""));
            Assert.True(row != null, cellText + " not in " + grid);
            return row;
        }

        /// <summary>The __doPostBack argument of a command link (Edit, Delete) in the grid row that holds this cell text.</summary>
        public string RowCommand(string grid, string cellText, string command) => Regex.Match(Row(grid, cellText), command + "\\$\\d+").Value;

        /// <summary>The names of the text boxes of the grid row in edit mode, in column order.</summary>
        public string[] EditBoxes(string grid) =>
            Regex.Matches(Html, "<input[^>]*name=\"([^\"]*\\$" + grid + "\\$[^\"]*)\"").Select(m => m.Groups[1].Value).ToArray();

        public HttpResponseMessage Post(HttpContent content)
        {
            string action = WebUtility.HtmlDecode(Attribute(Regex.Match(Html, "<form[^>]*>").Value, "action"));
            return Read(client.PostAsync(new Uri(new Uri(client.BaseAddress, Url), action), content).Result);
        }

        public static string Attribute(string tag, string name)
        {
            var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The text of the page with tags dropped and entities decoded.</summary>
        public string Text => WebUtility.HtmlDecode(Regex.Replace(Html, "<[^>]*>", " "));
    }
}
