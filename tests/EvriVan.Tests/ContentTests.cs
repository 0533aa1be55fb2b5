using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EvriVan.Tests
{
    /// <summary>
    /// Web apps: a listener in the test answers the single sign-on request, and the browser is a
    /// script that writes its arguments to a file.
    /// </summary>
    public class ContentTests : TestHost
    {
        private const string SettingsKey = @"HKEY_CURRENT_USER\Software\Obrotro\Lanrora";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _opened;
        private readonly int _port;

        public ContentTests()
        {
            _opened = Path.Combine(Folder, "opened.txt");
            string browser = Path.Combine(Folder, "browser.sh");
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> \"" + _opened + "\"\n");
            File.Copy(browser, Path.Combine(Folder, "xdg-open"));
            File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(Path.Combine(Folder, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            SetRegistryValue(@"HKEY_CURRENT_USER\SOFTWARE\Obrotro\Browser", "ChromiumInstallPath", browser);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Prefixes.Add($"http://localhost:{_port}/");
            _listener.Start();
        }

        public override void Dispose()
        {
            _listener.Close();
            base.Dispose();
        }

        private void Answer(Action<HttpListenerContext> answer)
        {
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    answer(context);
                    context.Response.Close();
                }
            });
        }

        private LaunchResult LaunchWebApp(string url, string ssoUrl = null)
        {
            var resource = Resource("Expenses");
            resource.Url = url;
            resource.SSOUrl = ssoUrl;
            return Program.Launch(Store, State, resource);
        }

        private string Opened()
        {
            for (int i = 0; i < 100 && !File.Exists(_opened); i++)
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(50);
            return File.Exists(_opened) ? File.ReadAllText(_opened).Trim() : null;
        }

        [Fact]
        public void SsoLaunchOpensTheUrlTheServerReturned()
        {
            string asked = null;
            Answer(context =>
            {
                asked = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.Headers.Add("Set-Cookie", "NGSSESSION=42; path=/");
                byte[] body = Encoding.UTF8.GetBytes("https://expenses.demo.test/?sso=token123");
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(body);
            });

            Assert.Equal(LaunchResult.Success, LaunchWebApp("https://expenses.demo.test/", $"http://127.0.0.1:{_port}/sso"));
            Assert.Equal("https://expenses.demo.test/", asked);
            Assert.Equal("https://expenses.demo.test/?sso=token123", Opened());
            Assert.Contains("CAS event: SaaSLaunchSuccess", Log.ToString());
            Assert.Contains("record launch of demo-store.Expenses", Log.ToString());
        }

        [Theory]
        [InlineData(401, LaunchResult.InsufficientSecureBrowserRights)]
        [InlineData(500, LaunchResult.ContentSSOFailed)]
        [InlineData(307, LaunchResult.DomainChanged)]
        public void SsoFailuresAreMapped(int status, LaunchResult expected)
        {
            Answer(context =>
            {
                if (status == 307 && context.Request.Url.Host == "127.0.0.1")
                {
                    context.Response.Redirect($"http://localhost:{_port}/sso");
                }
                context.Response.StatusCode = status == 307 && context.Request.Url.Host == "localhost" ? 500 : status;
            });
            Assert.Equal(expected, LaunchWebApp("https://expenses.demo.test/", $"http://127.0.0.1:{_port}/sso"));
            Assert.False(File.Exists(_opened));
            Assert.Contains("CAS event: SaaSLaunch", Log.ToString());
        }

        [Fact]
        public void InvalidServerAnswerIsWinHttp12152()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task.Run(() =>
            {
                using TcpClient client = server.AcceptTcpClient();
                client.GetStream().Write(Encoding.ASCII.GetBytes("this is not HTTP\r\n\r\n"));
            });
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            Assert.Equal(LaunchResult.WinhttpInvalidServerResponse, LaunchWebApp("https://expenses.demo.test/", $"http://127.0.0.1:{port}/sso"));
            server.Stop();
        }

        [Fact]
        public void SafeContentPolicyOffShowsTheMessage()
        {
            SetRegistryValue(SettingsKey, "PublishSafeContent", 0);
            Assert.Equal(LaunchResult.InsufficientSecureBrowserRights, LaunchWebApp("https://intranet.demo.test/"));
            Assert.Contains("[EvriVan] Unable to open the requested content.", Output.ToString());
            Assert.False(File.Exists(_opened));
        }

        [Fact]
        public void NoBrowserConfiguredFails()
        {
            SetRegistryValue(@"HKEY_CURRENT_USER\SOFTWARE\Obrotro\Browser", "ChromiumInstallPath", "");
            Assert.Equal(LaunchResult.BrowserFailed, LaunchWebApp("https://intranet.demo.test/"));
        }

        [Fact]
        public void HybridSchemeGoesToTheHybridLaunch()
        {
            Assert.Equal(LaunchResult.Success, LaunchWebApp("citrixweb:https://intranet.demo.test/"));
            Assert.Equal("citrixweb:https://intranet.demo.test/", Opened());
        }

        [Fact]
        public void UnsafeContentOpensOnlyWhenAllowed()
        {
            Assert.Equal(LaunchResult.InsufficientSecureBrowserRights, LaunchWebApp("mailto:help@demo.test"));
            Assert.False(File.Exists(_opened));

            SetRegistryValue(SettingsKey, "PublishUnsafeContent", 1);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Folder + ":" + path);
            try
            {
                Assert.Equal(LaunchResult.Success, LaunchWebApp("mailto:help@demo.test"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.Equal("mailto:help@demo.test", Opened());
        }
    }
}
