// Stand-in for the browser launcher library (Lanrora.BrowserLauncher): starts the browser that the
// registry names (SOFTWARE\Obrotro\Browser, as ChromiumManager reads it) with the URL; Failure when
// none is configured or it cannot start. The NGS cookie comes from the response headers or the
// store's data.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Lanrora.Logger;
using Lanrora.Model;
using Microsoft.Win32;

namespace Lanrora.BrowserLauncher
{
    public enum LaunchStatus
    {
        Success,
        HtmlFileSuccess,
        Failure
    }

    public static class CookieHandler
    {
        /// <summary>
        /// Finds the "Set-Cookie: NGS...=value" header and returns its "name=value" part.
        /// </summary>
        public static string ExtractNgsCookie(IEnumerable<string> headers)
        {
            const string prefix = "Set-Cookie:";
            return headers?
                .Where(h => h.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(h => h.Substring(prefix.Length).Split(';')[0].Trim())
                .FirstOrDefault(c => c.StartsWith("NGS", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        }
    }

    public static class CtxBrowserHelper
    {
        private static object ReadBrowserValue(string name)
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Browser", name, null)
                ?? Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Obrotro\Browser", name, null);
        }

        public static bool WorkspaceBrowserEnabled()
        {
            return ReadBrowserValue("IsChromiumEnabled") is int enabled && enabled != 0;
        }

        public static LaunchStatus LaunchWithBrowser(IProvider store, IGlobalState state, string resourceId, IResource resource, string url,
            IEnumerable<string> headers, string authDomain, string ngsCookie, string transactionId, string transportToken)
        {
            return StartBrowser(url);
        }

        public static void LaunchHybridAppWithChromeEnterprise(string url)
        {
            Tracer.Launch.Trace("Hybrid launch of " + url);
            StartBrowser(url);
        }

        private static LaunchStatus StartBrowser(string url)
        {
            string browser = ReadBrowserValue("ChromiumInstallPath") as string;
            if (string.IsNullOrWhiteSpace(browser))
            {
                Tracer.Launch.Error("No browser is configured");
                return LaunchStatus.Failure;
            }
            try
            {
                var startInfo = new ProcessStartInfo(browser);
                startInfo.ArgumentList.Add(url);
                Process.Start(startInfo);
                return LaunchStatus.Success;
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error(ex, "Browser could not start");
                return LaunchStatus.Failure;
            }
        }

        public static bool ValidateUriScheme(string url, string scheme)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme.Equals(scheme, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetDeviceId()
        {
            return Environment.MachineName;
        }

        public static string GetNGSCookieForOnPremStore(string logonPoint, IProvider store)
        {
            Tracer.Launch.Trace($"NGS cookie of store {store.ID} (logon point {logonPoint})");
            return store.NgsCookie ?? string.Empty;
        }
    }
}
