/*
 * Tests launches through connection leases. Each test writes lease files into a folder for this
 * store and user, then checks whether the launch used the lease or fell back to fetching an ICA
 * file, and whether the last lease launch time was recorded in the registry. The constructor gives
 * the store a new GUID so the lease folder path is new for each test, and Dispose removes it
 * before TestHost cleans up. Other tests cover how CLInfo normalises its key and preference, and
 * how LaunchViaConnectionLease returns Undefined for incomplete argument dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Analytics;
using EvriVan.Models;
using Lanrora.BaseClassLibrary;
using Lanrora.BaseClassLibrary.ConnectionLease;
using Lanrora.Model;
using Xunit;

namespace EvriVan.Tests
{
    public class LeaseTests : TestHost
    {
        /// <summary>
        /// The path comes from ConfigUtils for the current store and user GUIDs, and the
        /// constructor creates the directory.
        /// </summary>
        private readonly string _leaseFolder;

        public LeaseTests()
        {
            // A new GUID changes the lease folder path, so lease files written by one test are not
            // found by the next.
            Store.StoreGuid = Guid.NewGuid().ToString();
            _leaseFolder = ConfigUtils.GetConnectionLeaseFolderForStoreAndUser(Store.StoreGuid, Store.UserGuid);
            Directory.CreateDirectory(_leaseFolder);
        }

        public override void Dispose()
        {
            // Deletes the lease folder's parent directory and everything in it, then lets TestHost
            // restore the console and delete its temp folder.
            Directory.Delete(Path.GetDirectoryName(_leaseFolder), true);
            base.Dispose();
        }

        private static LaunchMode Mode() =>
            new LaunchMode(CtxAnalytics.GetAnalytics(), new LaunchHelper(), LaunchProgressUI.CreateAndShow, LaunchProgressUI.UpdateLaunchBox,
                LaunchProgressUI.CloseLaunchBox, LaunchProgressUI.NotifyLaunchError, LaunchProgressUI.SetLaunchErrorCode,
                LaunchProgressUI.AddBreadCrumbForLaunch, LaunchProgressUI.CancelLaunch);

        /// <summary>
        /// Shows a progress window under the fixed transaction "t" to obtain the launch id, and
        /// passes the resource's RID.
        /// </summary>
        private BaseLaunchArgs BaseArgs(IResource resource)
        {
            var ui = new LaunchProgressUI(null);
            return new BaseLaunchArgs(Store, State, resource, ui, ui.Show("t", string.Empty, resource.FriendlyName), resource.RID);
        }

        /// <summary>
        /// Read from the site key for this store's ID. Null means the launch never got far enough
        /// to record a lease launch.
        /// </summary>
        private object LastLeaseLaunchTime() =>
            GetRegistryValue(@"HKEY_CURRENT_USER\Software\Obrotro\Lanrora\Sites\" + Store.ID, "LastLeaseLaunchTriggeredTime");

        [Fact]
        public void LeasedAppLaunchesThroughItsLease()
        {
            // The file name is the resource key used in the lease arguments, with a .lease
            // extension. With it present, the launch must skip ICA retrieval, record the lease
            // time and log the ResolvingLease progress event.
            File.WriteAllText(Path.Combine(_leaseFolder, "payroll-7f3a.lease"), "[Payroll]\r\nAddress=vda03.demo.test:1494\r\n");
            Assert.Equal(LaunchResult.Success, Program.Launch(Store, State, Resource("Payroll")));
            Assert.DoesNotContain(Lanrora.Resources.CommonResource.LaunchProgressUI_RetrievingICAFile, Output.ToString());
            Assert.NotNull(LastLeaseLaunchTime());
            Assert.Contains("  Payroll: ", Output.ToString());
            Assert.Contains("CAS event: PROGRESS ResolvingLease", Log.ToString());
        }

        [Fact]
        public void FailedLeaseFallsBackToTheIcaFileAfterTheExpiryCheck()
        {
            // No lease file is written here, so the lease attempt does not succeed. ICARunner is
            // then expected to call the expiry callback with the store and fall back to retrieving
            // the ICA file.
            Store.LoggedOn = false;
            var resource = Resource("Payroll");
            var context = new LaunchContext { TransactionId = Guid.NewGuid().ToString(), ObrotroId = resource.RID };
            var ui = new LaunchProgressUI(null);
            var args = new LaunchArgs(Store, State, resource.RID, null, resource, false, ui, ui.Show(context.TransactionId, "", resource.FriendlyName), context, null);
            var lease = resource.Lease;
            IProvider expired = null;

            LaunchResult result = ICARunner.Launch(args, Mode(), s => expired = s,
                new CLInfo(lease.ResourceKey, lease.Preference, true, lease.Type, lease.Version, lease.DisplayName),
                CtxAnalytics.GetAnalytics(), new LaunchHelper(), "", false, null);

            Assert.Equal(LaunchResult.Success, result);
            // The callback argument must be the very store passed in through LaunchArgs, not a
            // copy.
            Assert.Same(Store, expired);
            Assert.Contains(Lanrora.Resources.CommonResource.LaunchProgressUI_RetrievingICAFile, Output.ToString());
        }

        [Theory]
        [InlineData("payroll-7f3a", "ConnectionLease", true, LaunchPreference.ConnectionLease, true)]
        [InlineData("payroll-7f3a", "connectionlease", true, LaunchPreference.ConnectionLease, true)]
        [InlineData("  ", "ConnectionLease", true, LaunchPreference.ConnectionLease, false)]
        [InlineData("payroll-7f3a", "Teleport", true, LaunchPreference.ICAFile, false)]
        [InlineData("payroll-7f3a", "ConnectionLease", false, LaunchPreference.ConnectionLease, false)]
        public void LeaseSupportIsTurnedOffByBlankKeyOrUnknownPreference(string key, string preference, bool supported,
            LaunchPreference expectedPreference, bool expectedSupported)
        {
            // The rows show the following. Preference matching ignores case. A blank key turns
            // support off. An unknown preference becomes ICAFile and turns support off. A false
            // supported flag stays off.
            var info = new CLInfo(key, preference, supported, "App", 1.0, "Payroll");
            Assert.Equal(expectedPreference, info.Preference);
            Assert.Equal(expectedSupported, info.LeaseSupported);
        }

        [Fact]
        public void EmptySyncFolderIsNotLaunched()
        {
            var args = new Dictionary<string, string>
            {
                { "CL_CORRELATIONID", "t1" }, { "CL_CLSYNCFOLDER", "" }, { "CL_RESOURCEKEY", "payroll-7f3a" }, { "CL_DISPLAYNAME", "Payroll" }
            };
            // An empty CL_CLSYNCFOLDER returns Undefined before any launch, so no lease time is
            // written.
            Assert.Equal(LaunchResult.Undefined, Mode().LaunchViaConnectionLease(new CLLauncher(), BaseArgs(Resource("Payroll")), args));
            Assert.Null(LastLeaseLaunchTime());
        }

        [Fact]
        public void MissingDisplayNameEndsAsUndefinedBeforeTheLaunch()
        {
            File.WriteAllText(Path.Combine(_leaseFolder, "payroll-7f3a.lease"), "[Payroll]\r\nAddress=vda03.demo.test:1494\r\n");
            var args = new Dictionary<string, string>
            {
                { "CL_CORRELATIONID", "t2" }, { "CL_CLSYNCFOLDER", _leaseFolder }, { "CL_RESOURCEKEY", "payroll-7f3a" }
            };
            // A real lease folder and file are present, yet the missing CL_DISPLAYNAME still gives
            // Undefined, and no lease time is recorded.
            Assert.Equal(LaunchResult.Undefined, Mode().LaunchViaConnectionLease(new CLLauncher(), BaseArgs(Resource("Payroll")), args));
            Assert.Null(LastLeaseLaunchTime());
        }
    }
}
