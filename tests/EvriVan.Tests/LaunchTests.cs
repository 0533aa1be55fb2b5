/*
 * Runs the program's launch path against the store that TestHost loads, and checks the result
 * codes, the progress text printed to Output and the lines logged to Log. One helper builds a
 * LaunchMode wired to the static LaunchProgressUI callbacks and can swap in a different progress
 * callback. Another helper runs IcaLaunchInfo.DoLaunch for "Notepad" with a reconnect delegate
 * that the test supplies. Other tests call the client-software check, the URI scheme check and the
 * connection manager directly. LaunchUtility.ReconnectionInProgress is static and the registry
 * values live in one file per test, so state carries from call to call within a test.
 */
using System;
using System.IO;
using Analytics;
using EvriVan.Models;
using Lanrora.LaunchUtils.Utils;
using Lanrora.Resources;
using Xunit;

namespace EvriVan.Tests
{
    public class LaunchTests : TestHost
    {
        /// <summary>
        /// Values written under this key change what CheckForMissingSoftware and Program.Launch
        /// return, as MissingClientSoftwareStopsTheLaunch shows.
        /// </summary>
        private const string SettingsKey = @"HKEY_CURRENT_USER\Software\Obrotro\Lanrora";

        /// <summary>
        /// Passing null keeps LaunchProgressUI.UpdateLaunchBox. A test passes its own delegate to
        /// watch each progress update and act on it, as CancelDuringDownloadEndsAsClientCancel
        /// does.
        /// </summary>
        private LaunchMode Mode(Action<uint, string, uint, string, bool> updateLaunchBox = null) =>
            new LaunchMode(CtxAnalytics.GetAnalytics(), new LaunchHelper(), LaunchProgressUI.CreateAndShow,
                updateLaunchBox ?? LaunchProgressUI.UpdateLaunchBox, LaunchProgressUI.CloseLaunchBox, LaunchProgressUI.NotifyLaunchError,
                LaunchProgressUI.SetLaunchErrorCode, LaunchProgressUI.AddBreadCrumbForLaunch, LaunchProgressUI.CancelLaunch);

        /// <summary>
        /// Creates a fresh transaction id and shows a progress window, which yields the launch id
        /// that DoLaunch reports against. The status delegate discards its messages, and vprefer is
        /// copied into the context so a test can reach the path that skips reconnect.
        /// </summary>
        private LaunchResult Launch(Program.ReconnectAction reconnect, LaunchMode mode = null, bool vprefer = false)
        {
            var resource = Resource("Notepad");
            var context = new LaunchContext { TransactionId = Guid.NewGuid().ToString(), ObrotroId = resource.RID, Vprefer = vprefer };
            var ui = new LaunchProgressUI(null);
            uint launchId = ui.Show(context.TransactionId, string.Empty, resource.FriendlyName);
            var info = new IcaLaunchInfo { Id = resource.RID, DisplayName = resource.FriendlyName };
            return info.DoLaunch(Store, State, mode ?? Mode(), context, reconnect, s => { }, resource, ui, launchId, new LaunchHelper());
        }

        [Fact]
        public void PublishedAppLaunchesThroughTheIcaFile()
        {
            // "Office Desktop" is expected to go through both ICA file retrieval and the
            // disconnected-session check, and each step leaves its progress string in the captured
            // console output.
            Assert.Equal(LaunchResult.Success, Program.Launch(Store, State, Resource("Office Desktop")));
            string printed = Output.ToString();
            Assert.Contains(CommonResource.LaunchProgressUI_RetrievingICAFile, printed);
            Assert.Contains(CommonResource.LaunchProgressUI_CheckingDisconnectedSessions, printed);
            Assert.Contains("Starting Office Desktop", printed);
        }

        [Fact]
        public void UnknownResourceNameIsReported()
        {
            string storeFile = Path.Combine(AppContext.BaseDirectory, "store.json");
            // Main takes the store file path and a resource name and returns the LaunchResult as
            // its int exit code.
            Assert.Equal((int)LaunchResult.ResourceNotFound, Program.Main(new[] { storeFile, "Solitaire" }));
            Assert.Contains("no resource named \"Solitaire\"", Log.ToString());
        }

        [Theory]
        [InlineData(ReconnectStatus.Abort, LaunchResult.Undefined)]
        [InlineData(ReconnectStatus.AbortClic, LaunchResult.ClientCancel)]
        [InlineData(ReconnectStatus.AbortButTreatedAsSuccess, LaunchResult.Success)]
        [InlineData(ReconnectStatus.Error, LaunchResult.Success)]
        public void ReconnectStatusDecidesWhetherTheLaunchGoesOn(ReconnectStatus status, LaunchResult expected)
        {
            // The flag is set first so the final assertions show whether the launch cleared it.
            // Abort and AbortButTreatedAsSuccess leave it set; AbortClic and a throwing reconnect
            // clear it.
            LaunchUtility.ReconnectionInProgress = true;
            string app = null;
            LaunchResult result = Launch((store, name, c, u, n, s, b, e, p) =>
            {
                app = name;
                // The Error row throws instead of returning. The expected Success result and the
                // handover log line show that the launch carries on to the ICA handover after the
                // reconnect check fails.
                return status == ReconnectStatus.Error ? throw new InvalidOperationException("reconnect failed") : status;
            });
            Assert.Equal(expected, result);
            Assert.Equal("Notepad", app);
            // For example, AbortClic makes flagCleared true, so the launch must return
            // ClientCancel and leave ReconnectionInProgress false.
            bool flagCleared = status == ReconnectStatus.AbortClic || status == ReconnectStatus.Error;
            Assert.Equal(!flagCleared, LaunchUtility.ReconnectionInProgress);
            Assert.Equal(status == ReconnectStatus.Error, Log.ToString().Contains("Ica file handover to the engine"));
        }

        [Fact]
        public void ShortDoLaunchRunsTheIcaLaunch()
        {
            var resource = Resource("Notepad");
            var context = new LaunchContext { TransactionId = Guid.NewGuid().ToString(), ObrotroId = resource.RID };
            var ui = new LaunchProgressUI(null);
            uint launchId = ui.Show(context.TransactionId, string.Empty, resource.FriendlyName);
            var info = new IcaLaunchInfo { Id = resource.RID, DisplayName = resource.FriendlyName };
            // The shorter overload takes no mode and no reconnect delegate, yet it still reaches
            // the ICA handover, as the log line shows.
            Assert.Equal(LaunchResult.Success, info.DoLaunch(Store, State, context, resource, ui, launchId, new LaunchHelper()));
            Assert.Contains("Ica file handover to the engine", Log.ToString());
        }

        [Fact]
        public void VpreferSkipsReconnectAndHandover()
        {
            bool reconnectCalled = false;
            // Without vprefer, a reconnect delegate that returns Abort would end the launch as
            // Undefined. With vprefer the delegate never runs and the result is Success.
            LaunchResult result = Launch((store, name, c, u, n, s, b, e, p) => { reconnectCalled = true; return ReconnectStatus.Abort; }, vprefer: true);
            Assert.Equal(LaunchResult.Success, result);
            Assert.False(reconnectCalled);
        }

        [Fact]
        public void CancelDuringDownloadEndsAsClientCancel()
        {
            var mode = Mode((id, title, progress, message, cancel) =>
            {
                // Cancels only when the progress title is the fetching-info string, and passes the
                // id of the box being updated. The launch must then end as ClientCancel.
                if (title == CommonResource.LaunchProgressUI_FetchingInfo)
                {
                    LaunchProgressUI.CancelLaunch(id, false);
                }
            });
            Assert.Equal(LaunchResult.ClientCancel, Launch(null, mode));
        }

        [Fact]
        public void MissingClientSoftwareStopsTheLaunch()
        {
            var helper = new LaunchHelper();
            // A fresh registry file passes the check. Pointing the client path at a missing folder
            // gives MissingSoftware, both from the helper and from a full Program.Launch. An
            // existing path combined with launch method 0 still fails, so both values count.
            Assert.Equal(LaunchResult.Success, helper.CheckForMissingSoftware());
            SetRegistryValue(SettingsKey, "CitrixICAPath", Path.Combine(Folder, "missing-client"));
            Assert.Equal(LaunchResult.MissingSoftware, helper.CheckForMissingSoftware());
            Assert.Equal(LaunchResult.MissingSoftware, Program.Launch(Store, State, Resource("Notepad")));
            SetRegistryValue(SettingsKey, "CitrixICAPath", Path.Combine(AppContext.BaseDirectory, "ReceiverShim.dll"));
            SetRegistryValue(SettingsKey, "ICALaunchMethod", 0);
            Assert.Equal(LaunchResult.MissingSoftware, helper.CheckForMissingSoftware());
        }

        [Theory]
        [InlineData("https://store.demo.test/", true)]
        [InlineData("  http://intranet.demo.test/page  ", true)]
        [InlineData("ftp://files.demo.test/", false)]
        [InlineData("citrixweb:launch?app=1", false)]
        [InlineData("not a url", false)]
        public void OnlyHttpAndHttpsPassTheSchemaCheck(string url, bool expected)
        {
            // The rows show that surrounding spaces are tolerated. Any scheme other than http or
            // https, and text that is not a URI, returns false.
            Assert.Equal(expected, new LaunchHelper().CheckSchemaForUri(url));
        }

        [Fact]
        public void ConnectionManagerChecksClientAndIcaFile()
        {
            string shim = Path.Combine(AppContext.BaseDirectory, "ReceiverShim.dll");
            string withAddress = Path.Combine(Folder, "good.ica");
            string withoutAddress = Path.Combine(Folder, "bad.ica");
            File.WriteAllText(withAddress, "[App]\r\nAddress=vda01.demo.test:1494\r\n");
            File.WriteAllText(withoutAddress, "[App]\r\nInitialProgram=#App\r\n");

            // An ICA file with an Address line gives 0 and one without it gives 65534. A missing
            // library gives CCM_LOAD_FAILED, and an empty ICA path gives INVALID_PARAM.
            Assert.Equal(0, CCM.Launch(shim, withAddress, "", ""));
            Assert.Equal(65534, CCM.Launch(shim, withoutAddress, "", ""));
            Assert.Equal((int)LaunchErrorHandler.LaunchInitCCMError.CCM_LOAD_FAILED, CCM.Launch(Path.Combine(Folder, "none"), withAddress, "", ""));
            Assert.Equal((int)LaunchErrorHandler.LaunchInitCCMError.INVALID_PARAM, CCM.Launch(shim, "", "", ""));
            CCM.Exit();
        }
    }
}
