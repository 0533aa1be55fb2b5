// Plain stand-ins for the host's session services that no job here reaches with data of its own:
// persistent ICA sessions, Azure AD single sign-on, process integrity levels, the window search,
// the gateway lookup and the client address.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lanrora.LaunchUtils.Launcher;
using Lanrora.Logger;
using Lanrora.Model;

namespace Lanrora.LaunchUtils.PersistentICA
{
    public class PersistentICAEventArgs : EventArgs
    {
        public string PersistentIcaEvent { get; set; }
        public int CcmSessionId { get; set; }
        public string ResourceId { get; set; }
        public int CurrentRetryCount { get; set; }
    }

    public class PersistentICAHandler
    {
        public PersistentICAHandler(string resourceId, string resourceName, EventHandler handler)
        {
            ResourceId = resourceId;
            Handler = handler;
        }

        public string ResourceId { get; }
        public EventHandler Handler { get; }
    }

    public class PersistentICAManager
    {
        public static PersistentICAManager Instance { get; } = new PersistentICAManager();

        private readonly Dictionary<int, PersistentICAHandler> _handlers = new Dictionary<int, PersistentICAHandler>();

        public bool IsExiting { get; set; }

        public void RegisterLaunchHandler(int ccmSessionId, PersistentICAHandler handler)
        {
            _handlers[ccmSessionId] = handler;
        }
    }

    public class SessionManager
    {
        public static SessionManager Instance { get; } = new SessionManager();

        public void RegisterPersistentICA(PersistentICAManager manager)
        {
            Tracer.PersistentICA.Trace("Persistent ICA registered with the session manager");
        }
    }
}

namespace Lanrora.BaseClassLibrary.AADSSO
{
    public class CcmLaunchHandler
    {
        private static readonly Dictionary<int, CcmLaunchHandler> _handlers = new Dictionary<int, CcmLaunchHandler>();

        public event EventHandler OnAADSSOEvent;

        public static void Add(int ccmSessionId, CcmLaunchHandler handler)
        {
            _handlers[ccmSessionId] = handler;
        }
    }
}

namespace AADSSO
{
    /// <summary>
    /// Sign-in service: not rebuilt. A launch handed here is only logged.
    /// </summary>
    public class AADSSOController
    {
        public const string accessToken = "access_token";
        public const string error = "error";
        public const string aadNonce = "aad_nonce";

        private static readonly AADSSOController _instance = new AADSSOController();

        public static AADSSOController GetInstance() => _instance;

        public void HandleAADSSOLaunch(IICALauncher launcher, string transactionId, bool isIcaFileTobeSaved, string launchedFrom, IProvider store)
        {
            Tracer.Misc.Trace($"{transactionId}: Azure AD sign-in is not available here; launch not handed over");
        }
    }
}

namespace LaunchUtils.CCM
{
    public static class CCM
    {
        public static void HandleAADSSOnEvent(object sender, EventArgs e, string transactionId, string accessToken, string aadNonce)
        {
            Tracer.Misc.Trace($"{transactionId}: Azure AD token event");
        }
    }
}

namespace Lanrora.BaseClassLibrary.Utility
{
    public class ProcessHelper
    {
        /// <summary>
        /// Plain: integrity levels are a Windows notion; a running process reads as Medium.
        /// </summary>
        public string GetProcessIntegrityLevel(string processName)
        {
            return Process.GetProcessesByName(processName).Any() ? "Medium" : "NotRunning";
        }
    }
}

namespace Lanrora.BaseClassLibrary.Win32
{
    public static class NativeMethods
    {
        /// <summary>
        /// Plain: there are no desktop viewer windows to find here.
        /// </summary>
        public static IntPtr FindWindow(string className, string windowName)
        {
            return IntPtr.Zero;
        }
    }
}

namespace Lanrora.BaseClassLibrary.Shims
{
    public static class AppReceiver
    {
        public static void GetCurrentGatewayforStore(string configUrl, StringBuilder cwaExePath)
        {
            cwaExePath.Append(Environment.ProcessPath);
        }
    }
}

namespace Lanrora.BaseClassLibrary.Net
{
    public static class HostIPAddr
    {
        public static string GetClientIPAddress()
        {
            IPAddress address = Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            return (address ?? IPAddress.Loopback).ToString();
        }
    }
}

namespace Lanrora.BaseClassLibrary.Helper
{
}

namespace Lanrora.BaseClassLibrary.GlobalAppSettingsReader
{
}

namespace Lanrora.ResourceProvider
{
}

namespace BrandingHelper
{
    public static class BrandingHelper
    {
        public const string BrandName = "EvriVan";
    }
}

namespace System.Windows
{
    /// <summary>
    /// WPF also offers OKCancel, YesNo and YesNoCancel; only OK is defined here.
    /// </summary>
    public enum MessageBoxButton
    {
        OK
    }

    public enum MessageBoxImage
    {
        Information
    }

    /// <summary>
    /// WPF does not run here: the message box writes its caption and text to standard output.
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// Returns nothing and does not wait, unlike WPF, whose Show blocks until the box is closed
        /// and returns the button chosen as a MessageBoxResult.
        /// </summary>
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine($"[{caption}] {text}");
        }
    }
}
