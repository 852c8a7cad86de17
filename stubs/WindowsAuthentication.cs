// Stand-in for IIS Windows authentication (a sign-in service): HTTP Basic credentials name a local
// account, and the request runs as that account's WindowsIdentity. The password is not checked.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace Stubs
{
    public class WindowsAuthenticationModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) => Authenticate(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        private static void Authenticate(HttpContext context)
        {
            string header = context.Request.Headers["Authorization"];
            if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                string userName = credentials.Split(':')[0];
                WindowsIdentity identity = new WindowsIdentity(userName);
                if (!string.IsNullOrEmpty(identity.Name))
                {
                    context.User = new WindowsPrincipal(identity);
                    return;
                }
            }
            context.Response.StatusCode = 401;
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"CyvoVia\"");
            context.ApplicationInstance.CompleteRequest();
        }
    }
}
