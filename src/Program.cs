/*
 * Command-line entry that loads the store file, builds the global state and starts analytics, then
 * starts the workspace browser when one is installed. The resource is picked by exact friendly
 * name; a missing one ends with ResourceNotFound, otherwise Launch runs it. Launch builds a
 * content or ICA launch description, shows one progress box for the whole launch and, on failure,
 * displays the error and reports it to both analytics channels. Main waits for a browser it
 * started to exit, then returns the result as the exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Analytics;
using EvriVan.Contracts;
using EvriVan.Models;
using EvriVan.WorkspaceBrowser;
using Lanrora.BaseClassLibrary.SessionLaunchEvent;
using Lanrora.DeliveryServicesClient;
using Lanrora.Model;

namespace EvriVan
{
    /// <summary>
    /// EvriVan &lt;store file&gt; "&lt;resource name&gt;": launches the resource from the store. The exit code
    /// is the LaunchResult as a number.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Reconnects to the user's existing sessions before or after a launch.
        /// </summary>
        public delegate ReconnectStatus ReconnectAction(IProvider store, string app,
            Func<string, string, string, string, bool?, uint> createAndShowLaunchBox,
            Action<uint, string, uint, string, bool> updateLaunchBox,
            Action<string, string, string, string, string, string> notifyLaunchError,
            Action<string, string, string> setLaunchErrorCode,
            Action<string, string> addBreadCrumb,
            SessionLaunchEvent sessionLaunchEvent,
            SessionLaunchAnalyticsProperties sessionLaunchAnalyticsProperties);

        public static int Main(string[] args)
        {
            // Exactly two arguments are required; any other count prints the usage and exits with
            // the number of LaunchResult.Error.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: EvriVan <store file> \"<resource name>\"");
                return (int)LaunchResult.Error;
            }

            Provider store = Provider.Load(args[0]);
            var state = new GlobalState(store);
            AnalyticsEventSender.Instance.Initialize(CtxAnalytics.GetAnalytics());

            var messageHandler = new BrowserMessageHandler();
            var browserManager = new WorkspaceBrowserManager(messageHandler);
            bool browserStarted = false;
            // The handler gets its state and cookie dispatcher and is marked initialized before
            // the browser manager starts; with no browser installed nothing is set and
            // browserStarted stays false.
            if (browserManager.BrowserInstalled())
            {
                messageHandler.State = state;
                messageHandler.CookieDispatcher = browserManager.SendMesage;
                messageHandler.Initialized = true;
                browserStarted = browserManager.Initialize();
            }

            // Matches by ordinal, case-sensitive string equality, and the first match wins when
            // names repeat.
            IResource resource = state.Resources.FirstOrDefault(r => r.FriendlyName == args[1]);
            LaunchResult result;
            if (resource == null)
            {
                Console.Error.WriteLine($"The store {store.FriendlyName} has no resource named \"{args[1]}\".");
                result = LaunchResult.ResourceNotFound;
            }
            else
            {
                result = Launch(store, state, resource);
            }

            // The result is already fixed; this only keeps the process alive, polling every 100
            // ms, while a browser it started is running.
            while (browserStarted && browserManager.BrowserRunning())
            {
                Thread.Sleep(100);
            }
            return (int)result;
        }

        internal static LaunchResult Launch(IProvider store, IGlobalState state, IResource resource)
        {
            // A fresh GUID per launch identifies this transaction to the progress view, the error
            // display and analytics.
            var launchContext = new LaunchContext { TransactionId = Guid.NewGuid().ToString(), ObrotroId = resource.RID };
            var launchHelper = new LaunchHelper();
            LaunchMode launchMode = NewLaunchMode(launchHelper);

            LaunchInfo launchInfo;
            ICLInfo clInfo = null;
            // Content resources never get lease info; other resources get it only when they carry
            // a lease, and without one their ResourceKey is null too.
            if (resource.ResourceType == ResourceType.Content)
            {
                launchInfo = new ContentLaunchInfo { Url = resource.Url, SSOUrl = resource.SSOUrl };
            }
            else
            {
                LeaseData lease = resource.Lease;
                if (lease != null)
                {
                    clInfo = new CLInfo(lease.ResourceKey, lease.Preference, lease.Supported, lease.Type, lease.Version, lease.DisplayName);
                }
                launchInfo = new IcaLaunchInfo { Id = resource.RID, DisplayName = resource.FriendlyName, ResourceKey = lease?.ResourceKey };
            }

            LaunchResult result;
            // The using block disposes the box once DoLaunch returns or throws, taking its id out
            // of the progress registry.
            using (var launchProgressUI = new LaunchProgressUI(null))
            {
                uint launchId = launchProgressUI.Show(launchContext.TransactionId, string.Empty, resource.FriendlyName);
                result = launchInfo.DoLaunch(store, state, launchMode, launchContext, null, OnConnectionLeaseExpired,
                    resource, launchProgressUI, launchId, launchHelper, clInfo);
            }

            if (result != LaunchResult.Success)
            {
                var launchResults = new List<LaunchResult> { result };
                ErrorHandler.Instance.DisplayLaunchError(launchResults, launchContext.TransactionId, resource, store);
                AnalyticsEventSender.Instance.SendLaunchFailureEventsToGA(launchResults);
                AnalyticsEventSender.Instance.SendLaunchFailureEventsToCAS(launchResults, store, launchContext, resource);
            }
            return result;
        }

        /// <summary>
        /// A launch mode whose callbacks are the launch progress view's.
        /// </summary>
        internal static LaunchMode NewLaunchMode(LaunchHelper launchHelper)
        {
            // All seven callbacks are static LaunchProgressUI methods, so any box opened through
            // them shares the registry with the box Launch shows.
            return new LaunchMode(CtxAnalytics.GetAnalytics(), launchHelper,
                LaunchProgressUI.CreateAndShow, LaunchProgressUI.UpdateLaunchBox, LaunchProgressUI.CloseLaunchBox,
                LaunchProgressUI.NotifyLaunchError, LaunchProgressUI.SetLaunchErrorCode, LaunchProgressUI.AddBreadCrumbForLaunch,
                LaunchProgressUI.CancelLaunch);
        }

        /// <summary>
        /// Handed to DoLaunch as a callback; it only prints a message naming the store.
        /// </summary>
        private static void OnConnectionLeaseExpired(IProvider store)
        {
            Console.WriteLine($"The connection lease has expired: sign in to {store.FriendlyName} again to refresh it.");
        }
    }
}
