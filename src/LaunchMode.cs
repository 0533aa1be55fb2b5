/*
 * Starts published resources by one of two paths and reports their progress to a launch box and to
 * analytics. The connection-lease path hands a dictionary of CL arguments to a CLLauncher. The ICA
 * path first checks for an already running desktop, then fetches ICA content through a retry loop,
 * and then either reconnects to an existing session or hands the content to an ICA launcher, in an
 * order set by configuration. Both paths fill one SessionLaunchAnalyticsProperties object per
 * launch and send it as a CAS event at each stage. For resources configured for PersistentICA, a
 * handler is registered that relaunches through LaunchViaICAFile when that session reports an
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Lanrora.Logger;
using Analytics;
using Lanrora.BaseClassLibrary;
using Lanrora.LaunchUtils;
using Lanrora.LaunchUtils.Launcher;
using LaunchUtils;
using LaunchUtils.Launcher;
using UtilityDotNet;
using Microsoft.Win32;
using Lanrora.LaunchUtils.Utils;
using Lanrora.Model;
using Lanrora.BaseClassLibrary.SessionLaunchEvent;
using Lanrora.BaseClassLibrary.Utility;
using Lanrora.BaseClassLibrary.ConnectionLease;
using Lanrora.BaseClassLibrary.CustomException;
using EvriVan.Contracts;
using Lanrora.Resources;
using EvriVan.Models;
using Lanrora.LaunchUtils.PersistentICA;

namespace EvriVan
{
    /// <summary>
    /// Holds no per-launch state of its own. Each launch gets its launch box, progress and error
    /// reporting through the delegates passed to the constructor, and it uses static singletons for
    /// persistent-ICA, progress-UI and error-mapping state.
    /// </summary>
    public class LaunchMode : ILaunchMode
    {
        private const int RESOURCE_UNAVAILABLE_MAX_ATTEMPTS = 5;
        private const int RESOURCE_UNAVAILABLE_RETRY_WAIT_SECONDS = 2;

        private const string ICA_PARAMETER_HIDE_STATUS_INDICATOR = "HideStatusIndicator=1";
        private const string ICA_PARAMETER_INITIAL_PROGRAM = "InitialProgram";

        private const string RETRY_REASON_AWAITING_REGISTRATION = "awaiting-registration";
        private const string RETRY_POWERING_ON = "powering-on";

        /// <summary>
        /// Takes the launch box id, a title, a progress count, a message line and whether the
        /// cancel button is enabled, matching how UpdateLaunchBoxForResource and
        /// HandleLaunchBoxStatus call it.
        /// </summary>
        private readonly Action<uint, string, uint, string, bool> UpdateLaunchBox;
        private readonly Action<uint, string> CloseLaunchBox;
        private readonly Action<string, string, string, string, string, string> NotifyLaunchError;
        private readonly Action<string, string, string> SetLaunchErrorCode;
        private readonly Action<string, string> AddBreadCrumbForLaunch;
        private readonly ICtxAnalytics _ctxAnalytics;
        /// <summary>
        /// This class never calls it directly. It is only forwarded to the reconnect action,
        /// together with the other UI and error delegates.
        /// </summary>
        private readonly Func<string, string, string, string, bool?, uint> CreateAndShow;
        private readonly Action<uint, bool> CancelLaunch;
        /// <summary>
        /// Used for the instant-desktop check in LaunchViaICAFile and captured for PersistentICA
        /// relaunches.
        /// </summary>
        private LaunchHelper _launchHelper;
        private static bool _eventsRegisteredForSessionManager;

        public LaunchMode(ICtxAnalytics ctxAnalytics, LaunchHelper launchHelper,
            Func<string, string, string, string, bool?, uint> createAndShowLaunchBox,
            Action<uint, string, uint, string, bool> updateLaunchBox,
            Action<uint, string> closeLaunchBox,
            Action<string, string, string, string, string, string> notifyLaunchError,
            Action<string, string, string> setLaunchErrorCode,
            Action<string, string> addBreadCrumb,
            Action<uint, bool> cancelLaunch)
        {
            // The arguments are stored without null checks. Each delegate a launch path invokes
            // must therefore be supplied, or that path fails when it reaches the call.
            _ctxAnalytics = ctxAnalytics;
            this._launchHelper = launchHelper;
            this.CreateAndShow = createAndShowLaunchBox;
            this.UpdateLaunchBox = updateLaunchBox;
            this.CloseLaunchBox = closeLaunchBox;
            this.NotifyLaunchError = notifyLaunchError;
            this.SetLaunchErrorCode = setLaunchErrorCode;
            this.AddBreadCrumbForLaunch = addBreadCrumb;
            this.CancelLaunch = cancelLaunch;
        }

        /// <summary>
        /// Launches a Connection Lease resource.
        /// </summary>
        /// <param name="clLauncher">CLL-Connection Lease Launcher.</param>
        /// <param name="launchArgs">The CC launch arguments.</param>
        /// <param name="clLaunchArgs">The CL launch arguments.</param>
        /// <returns>SessionLaunchEvent.LaunchResult.</returns>
        public LaunchResult LaunchViaConnectionLease(
            CLLauncher clLauncher,
            BaseLaunchArgs launchArgs, Dictionary<string, string> clLaunchArgs)
        {
            // The dictionary indexer needs CL_CORRELATIONID and CL_CLSYNCFOLDER to be present.
            // These two lookups sit outside the try block, so a missing key throws to the caller
            // instead of being turned into a LaunchResult.
            string transactionId = clLaunchArgs["CL_CORRELATIONID"];

            // With no sync folder there is nothing for the CL file launch to use, so it returns
            // Undefined before any registry, UI or analytics work.
            if(string.IsNullOrEmpty(clLaunchArgs["CL_CLSYNCFOLDER"]))
            {
                Tracer.ConnectionLeasing.Error($"{transactionId}: Not doing Connection lease Launch as ClSyncfolder:{clLaunchArgs["CL_CLSYNCFOLDER"]} is Empty");
                return LaunchResult.Undefined;
            }

            Tracer.ConnectionLeasing.Trace($"{transactionId}:Launch Via CL File " 
                +$"ResourceKey:{clLaunchArgs["CL_RESOURCEKEY"]} "
                +$"ClSyncFolder:{clLaunchArgs["CL_CLSYNCFOLDER"]}");         
            try
            {
                long clSessionId = default(long);
                // Only the presence of CL_TELEMETRY_LAUNCH matters, not its value. This branch
                // skips the progress UI, the cancellation check and every analytics event.
                if (clLaunchArgs.ContainsKey("CL_TELEMETRY_LAUNCH"))
                {
                    // Records the trigger time as a local-time string under a per-store key in the
                    // current user's registry hive. The text format follows DateTime.ToString()
                    // and the current culture.
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Obrotro\Lanrora\Sites\" + launchArgs.Store.ID, "LastTelemetryLaunchTriggeredTime", DateTime.Now.ToString());
                    clLauncher.LaunchViaCLFile(clLaunchArgs, ref clSessionId);
                    Tracer.ConnectionLeasing.Trace($"{transactionId}:Successfully initiated Telemetry Launch");
                }
                else
                {
                    // CAS reporting counts as enabled whenever the store returns any non-null
                    // analytics URL. SessionLaunchEvent receives this flag.
                    var isCASEnabled = launchArgs.Store.GetAnalyticsStoreURL() != null;
                    Tracer.Launch.Trace($"Is store CAS enabled: {isCASEnabled}");

                    var sessionLaunchEvent = new SessionLaunchEvent(_ctxAnalytics, launchArgs.Store.ConfigURL, launchArgs.Store.ServiceRecordId, launchArgs.Store.UserName, isCASEnabled);
                    var triggeredFromPersistentICAHandler = false;
                    var cwaHelper = new CWAHelper();
                    // ResourceName falls back to "Not Available" when CL_DISPLAYNAME is absent.
                    // LaunchedFromPersistentICAHandler is true only when the key exists and its
                    // value parses as a boolean true, so "True" gives true while "yes" or a
                    // missing key gives false.
                    var casSessionLaunchAnalyticsProperties = new SessionLaunchAnalyticsProperties
                    {
                        TransactionId = transactionId,
                        UserSAMAccountName = launchArgs.Store.UserName,
                        ResourceId = launchArgs.ObrotroId,
                        ResourceName = clLaunchArgs.ContainsKey("CL_DISPLAYNAME") ? clLaunchArgs["CL_DISPLAYNAME"] : "Not Available",
                        CwaVersion = cwaHelper.GetAppVersionForWindows(),
                        WindowsVersion = cwaHelper.GetOSTypeForWindows(),
                        LaunchedFromPersistentICAHandler = clLaunchArgs.ContainsKey("CL_TRIGGERFROMPERSISTENTICAHANDLER") && Boolean.TryParse(clLaunchArgs["CL_TRIGGERFROMPERSISTENTICAHANDLER"], out triggeredFromPersistentICAHandler) ? triggeredFromPersistentICAHandler : false
                    };
                    // When no user info is returned, the three identity fields get "Not
                    // available". The ICA path leaves them unset in the same case.
                    var userInfo = launchArgs.Store.GetUserInfo(false);
                    if (userInfo != null)
                    {
                        casSessionLaunchAnalyticsProperties.UserId = userInfo.UserOid;
                        casSessionLaunchAnalyticsProperties.UserUPN = userInfo.UserUPN;
                        casSessionLaunchAnalyticsProperties.UserSID = userInfo.UserSID;
                    }
                    else
                    {
                        Tracer.Launch.Error("Failed to fetch user info (UserOid, UserUPN & UserSID).");
                        casSessionLaunchAnalyticsProperties.UserId = "Not available";
                        casSessionLaunchAnalyticsProperties.UserUPN = "Not available";
                        casSessionLaunchAnalyticsProperties.UserSID = "Not available";
                    }
                    // The ResolvingLease stage is set now, but the event is only sent after the
                    // launch, and only when a session id comes back.
                    casSessionLaunchAnalyticsProperties.EventType = EventType.PROGRESS;
                    casSessionLaunchAnalyticsProperties.LaunchResult = LaunchResult.ResolvingLease;

                    // Checked before the launch box is updated or the registry timestamp is
                    // written, so a cancelled launch leaves no trace of a lease trigger.
                    if (launchArgs.LaunchProgressUI.Cancelled)
                    {
                        return LaunchResult.ClientCancel;
                    }
                    // Unlike ResourceName above, this indexer needs CL_DISPLAYNAME to be present.
                    // A missing key throws here, inside the try, and ends in the general catch as
                    // Undefined.
                    this.UpdateLaunchBoxForResource(launchArgs.LaunchId, clLaunchArgs["CL_DISPLAYNAME"],
                        launchArgs.OptResource.ResourceType, false);
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Obrotro\Lanrora\Sites\" + launchArgs.Store.ID, "LastLeaseLaunchTriggeredTime", DateTime.Now.ToString());

                    // HandleProgressUI registers a progress handler under the existing launch id
                    // and returns that same id. The id is then passed to the launcher as text
                    // under CL_LAUNCHBOXID.
                    uint launchId = HandleProgressUI(clLaunchArgs["CL_DISPLAYNAME"], launchArgs.LaunchId);
                    clLaunchArgs["CL_LAUNCHBOXID"] = launchId.ToString();

                    // LaunchViaCLFile fills clSessionId by ref. It has to run before
                    // SetCLSessionId so the progress handler registered under launchId learns the
                    // real session.
                    clLauncher.LaunchViaCLFile(clLaunchArgs, ref clSessionId);
                    ProgressUIHandler.SetCLSessionId(launchId, clSessionId);

                    // Worksapce Control may miss the focus. Grant rights explicitly            
                    Lanrora.LaunchUtils.Utils.LaunchUtility.AllowSetForegroundWindowToWfcrun32();
                    // The progress UI is disposed once the CL launch has been handed off. The rest
                    // of this branch only reports analytics.
                    launchArgs.LaunchProgressUI.Dispose();

                    Tracer.ConnectionLeasing.Trace($"{transactionId}:Successfully initiated Connection lease Launch");
                    
                    // IsCloudAccount() returns a nullable bool, so comparing it with true turns a
                    // null into "False" instead of throwing.
                    sessionLaunchEvent.SetConnectionLeasingProperties(casSessionLaunchAnalyticsProperties,
                    launchArgs.Store.IsCloudAccount() == true ? bool.TrueString : bool.FalseString,
                    launchArgs.Store.GetConnectionLeaseEnabled(),
                    ConfigUtils.IsConnectionLeaseFolderForStoreAndUserPresent(launchArgs.Store.StoreGuid, launchArgs.Store.UserGuid).ToString(),
                    launchArgs.Store.LastClSyncCycleCompletedStatus,
                    launchArgs.Store.GetClSyncLastSuccessTime(),
                    launchArgs.Store.Lease_LastLeaseSyncStatus,
                    launchArgs.Store.GetUserLastLoggedOutTime());
                    
                    // A zero clSessionId means the launcher reported no session, so no
                    // launch-start event is sent for this transaction.
                    if (clSessionId != 0)
                    {
                        var isCASPOIStatusEventSent = sessionLaunchEvent.SendSessionLaunchPOIStatusCasEvent(casSessionLaunchAnalyticsProperties);
                        Tracer.Launch.Trace($"Connection lease launch start event for transactionId: {transactionId} sent to Obrotro Analytics Service" +
                        $" successfully: {isCASPOIStatusEventSent}");

                    } else
                    {
                        Tracer.Launch.Trace("CL Session Id is 0, hence not sending Connection lease launch start event for transactionId: " + transactionId + " to Obrotro Analytics Service");
                    }
                }
            }
            catch (CCMErrorException cclException)
            {
                // CCM errors are passed to LaunchErrorHandler, which turns them into a specific
                // LaunchResult for this transaction id.
                Tracer.ConnectionLeasing.CallCompletedWithError(cclException,$"{transactionId}:Error launching Connection lease Launch");
                return LaunchErrorHandler.Instance.GetCCMExceptiontoLaunchResult(transactionId, cclException);
            }
            catch (Exception ex)
            {
                // Every other failure, including a missing dictionary key inside the try, becomes
                // Undefined.
                Tracer.ConnectionLeasing.CallCompletedWithError(ex, $"{transactionId}:Error launching Connection lease Launch");
                return LaunchResult.Undefined;
            }

            // Both the telemetry branch and the normal branch reach this point once the launcher
            // returns without throwing.
            return LaunchResult.Success;
        }

        /// <summary>
        /// Launches a resource via ICA file.
        /// </summary>
        /// <param name="launchArgs">The launch arguments.</param>
        /// <param name="clLaunchArgs">The Connection Lease launch arguments.</param>
        /// <returns> Launch Result</returns>
        public LaunchResult LaunchViaICAFile(LaunchArgs launchArgs, Dictionary<string, string> clLaunchArgs = null)
        {
            Tracer.Launch.Trace(TraceKind.Info, $"Launch {launchArgs.ResourceName} Via ICA File");
            // The store must also act as an ICA provider, because GetICAFileRetryLoop fetches
            // content through it. A null store fails this cast too, so the store is non-null for
            // the rest of the method.
            IICAProvider icaProvider = launchArgs.BaseLaunchArgs.Store as IICAProvider;
            if (icaProvider == null)
            {
                Tracer.Launch.CallCompletedWithError("Provider is not an ICA Provider");
                return LaunchResult.Undefined;
            }

            // Milliseconds since the Unix epoch, formatted by "{0:0}" as a whole number. For
            // example, 1.5 seconds past the epoch gives "1500". The value is passed to the
            // launcher as LaunchTime.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            String time = String.Format("{0:0}", t.TotalMilliseconds);
            String icaFileContents;
            // Starts empty and is filled by reference in GetICAFileRetryLoop. It is later passed
            // to LaunchAppOrDesktop as its launchedFrom argument, not as the transaction id.
            string transactionId = "";

            LaunchResult result = LaunchResult.Success;
            // The pipe connection is only tried when the desktop is already running. When both
            // checks succeed, the existing desktop is shown and the method returns Success without
            // fetching ICA content or sending CAS events.
            if (_launchHelper.IsDesktopAlreadyLaunched(launchArgs.ResourceName) &&
                _launchHelper.ConnectToNamePipeServerAndShowDesktop(launchArgs.BaseLaunchArgs.Store.ServiceRecordId, launchArgs.ResourceName))
            {
                if (_ctxAnalytics != null)
                {
                    _ctxAnalytics.LogEvent(CtxAnalyticsConst.CATEGORY_HDX_SESSION, CtxAnalyticsConst.ACTION_QUICK_LAUNCH, CtxAnalyticsConst.LABEL_SILENT_SESSION_CONNECTED, 1);
                }
                // Whether the launch box is closed depends on the store type. Cloud stores follow
                // IsNewLaunchExpEnabled and all others follow IsNewLaunchExperienceForSFEnabled.
                if (launchArgs.BaseLaunchArgs.Store != null && launchArgs.BaseLaunchArgs.Store.IsCloudAccount() == true)
                {
                    if (Config.IsNewLaunchExpEnabled)
                        CloseLaunchBox(launchArgs.BaseLaunchArgs.LaunchId, launchArgs.LaunchContext.TransactionId);
                }
                else
                {
                    if (Config.IsNewLaunchExperienceForSFEnabled)
                        CloseLaunchBox(launchArgs.BaseLaunchArgs.LaunchId, launchArgs.LaunchContext.TransactionId);
                }

                Tracer.Launch.Trace("Instant Desktop Launch Succeded");
                return result; 
            }

            var isCASEnabled = launchArgs.BaseLaunchArgs.Store.GetAnalyticsStoreURL() != null;
            Tracer.Launch.Trace($"Is store CAS enabled: {isCASEnabled}");

            var sessionLaunchEvent = new SessionLaunchEvent(_ctxAnalytics, launchArgs.BaseLaunchArgs.Store.ConfigURL, launchArgs.BaseLaunchArgs.Store.ServiceRecordId, launchArgs.BaseLaunchArgs.Store.UserName, isCASEnabled);

            var cwaHelper = new CWAHelper();
            var casSessionLaunchAnalyticsProperties = new SessionLaunchAnalyticsProperties
            {
                TransactionId = launchArgs.LaunchContext.TransactionId,
                UserSAMAccountName = launchArgs.BaseLaunchArgs.Store.UserName,
                ResourceId = launchArgs.BaseLaunchArgs.ObrotroId,
                ResourceName = launchArgs.ResourceName,
                CwaVersion = cwaHelper.GetAppVersionForWindows(),
                WindowsVersion = cwaHelper.GetOSTypeForWindows(),
                LaunchedFromPersistentICAHandler = launchArgs.LaunchContext.TriggerFromPersistentICAHandler
            };
            // When this returns null, UserId, UserUPN and UserSID stay unset on the analytics
            // properties. Only the error is logged.
            var userInfo = launchArgs.BaseLaunchArgs.Store.GetUserInfo(false);
            if (userInfo != null)
            {
                casSessionLaunchAnalyticsProperties.UserId = userInfo.UserOid;
                casSessionLaunchAnalyticsProperties.UserUPN = userInfo.UserUPN;
                casSessionLaunchAnalyticsProperties.UserSID = userInfo.UserSID;
            }
            else
            {
                Tracer.Launch.Error("Failed to fetch user info (UserOid, UserUPN & UserSID).");
            }

            // The finally block below runs on every exit from this try. That includes the early
            // return for a PersistentICA relaunch while the client is exiting and the returns
            // inside both catch blocks.
            try
            {
                // Record Integrity levels of SelfService and Wfcrun32 for debugging
                ProcessHelper processHelper = new ProcessHelper();
                string selfServiceIL = processHelper.GetProcessIntegrityLevel("selfservice");
                string wfcrun32IL = processHelper.GetProcessIntegrityLevel("wfcrun32");
                Tracer.Launch.Trace("SelfService Integrity Level: " + selfServiceIL +
                                    ", Wfcrun32 Integrity Level: " + wfcrun32IL);
                Tracer.Launch.AOLogImportantInfo("SelfService Integrity Level: " + selfServiceIL +
                                    ", Wfcrun32 Integrity Level: " + wfcrun32IL);
                AddBreadCrumbForLaunch(launchArgs.LaunchContext.TransactionId,
                    "SelfService Integrity Level: " + selfServiceIL +
                    ", Wfcrun32 Integrity Level: " + wfcrun32IL);

                // Marks the DownloadingIcaFile stage. This start event is sent on every ICA
                // launch, unlike the CL path, which sends only when a session id exists.
                casSessionLaunchAnalyticsProperties.EventType = EventType.PROGRESS;
                casSessionLaunchAnalyticsProperties.LaunchResult = LaunchResult.DownloadingIcaFile;

                sessionLaunchEvent.SetConnectionLeasingProperties(casSessionLaunchAnalyticsProperties,
                    launchArgs.BaseLaunchArgs.Store.IsCloudAccount() == true ? bool.TrueString : bool.FalseString,
                    launchArgs.BaseLaunchArgs.Store.GetConnectionLeaseEnabled(),
                    ConfigUtils.IsConnectionLeaseFolderForStoreAndUserPresent(launchArgs.BaseLaunchArgs.Store.StoreGuid, launchArgs.BaseLaunchArgs.Store.UserGuid).ToString(),
                    launchArgs.BaseLaunchArgs.Store.LastClSyncCycleCompletedStatus,
                    launchArgs.BaseLaunchArgs.Store.GetClSyncLastSuccessTime(),
                    launchArgs.BaseLaunchArgs.Store.Lease_LastLeaseSyncStatus,
                    launchArgs.BaseLaunchArgs.Store.GetUserLastLoggedOutTime());
                
                var isCASIcaFileEventSent = sessionLaunchEvent.SendSessionLaunchPOIStatusCasEvent(casSessionLaunchAnalyticsProperties);
                Tracer.Launch.Trace($"Ica file download start event for transactionId: {launchArgs.LaunchContext.TransactionId} sent to Obrotro Analytics Service" +
                    $" successfully: {isCASIcaFileEventSent}");

                this.UpdateLaunchBox(launchArgs.BaseLaunchArgs.LaunchId, CommonResource.LaunchProgressUI_FetchingInfo, 0, CommonResource.LaunchProgressUI_RetrievingICAFile, true);
                Tracer.Launch.Trace(TraceKind.Info, "Get ica file for '{0}' within timeout {1}", launchArgs.BaseLaunchArgs.ObrotroId, launchArgs.BaseLaunchArgs.Store.Settings.LaunchTimeout);

                AddBreadCrumbForLaunch(launchArgs.LaunchContext.TransactionId, "Ica download for the resource- " + launchArgs.BaseLaunchArgs.OptResource.ToString() + " started");

                // IsLaunchCancelled is a lambda, so the retry loop reads the launch box's
                // Cancelled flag at the moment it checks, not a copy taken here.
                IcaFetchContext icaFetchContext = new IcaFetchContext()
                {
                    StrJasonLaunchParam = launchArgs.LaunchContext.StrJasonLaunchParam,
                    LaunchUrl = launchArgs.ResourceId,
                    IsRequestForPreLaunch = launchArgs.IsRequestForPreLaunch,
                    TransactionId = launchArgs.LaunchContext.TransactionId,
                    LaunchId = launchArgs.BaseLaunchArgs.LaunchId,
                    UpdateLaunchBox = UpdateLaunchBox,
                    IsLaunchCancelled = () => launchArgs.BaseLaunchArgs.LaunchProgressUI.Cancelled
                };
                // Skip ICA file fetch when triggered by PersistentICA and CWA is exiting
                if (launchArgs.LaunchContext.TriggerFromPersistentICAHandler && PersistentICAManager.Instance.IsExiting)
                {
                    Tracer.Launch.Trace("CWA is exiting — aborting PersistentICA ICA file download.");
                    return LaunchResult.Undefined;
                }

                // Saving to a file and calls from store browse both pick the Save launcher.
                // Otherwise the Launch launcher is used.
                ICALauncherType type = (launchArgs.LaunchContext.IsIcaFileTobeSaved || launchArgs.LaunchContext.IsCallFromStorebrowse) ? ICALauncherType.Save : ICALauncherType.Launch;
                IICALauncher launcher = LauncherFactory.GetICALauncher(type);
                string originalIcaContent = string.Empty;
                // The retry loop returns the content to launch and fills transactionId and
                // originalIcaContent by reference.
                icaFileContents = launcher.GetICAFileRetryLoop(icaProvider, icaFetchContext, ref transactionId, ref originalIcaContent);

                // Store original ICA content
                launchArgs.OriginalIcaContent = originalIcaContent;
            }
            catch (CommsError ce)
            {
                // CommsError is handled apart from other exceptions so its error id can be
                // recorded for this transaction.
                LaunchUtility.logIcaError($"Failed to get ICA file with Exception : {ce}");
                Tracer.Launch.AOLogUserActivityFatal(Config.SupportabilityPrefix + Config.SupportabilityLaunch + " ICA file download failed. Exception - " + ce.Message);

                // Whether the launch box was cancelled is passed in, so a cancellation during
                // download can map to a different result than a plain communication failure.
                result = LaunchErrorHandler.Instance.GetCommsErrorToLaunchResult(launchArgs.BaseLaunchArgs.LaunchProgressUI.Cancelled, ce);
                LaunchErrorHandler.Instance.SetCommsErrorCodeForTheTransactionId(launchArgs.LaunchContext.TransactionId, ce.ErrorId);
                return result;
            }
            catch (Exception e)
            {
                Tracer.Launch.AOLogUserActivityFatal(Config.SupportabilityPrefix + Config.SupportabilityLaunch + " ICA file download failed. Exception - " + e.Message);

                // Setting result before the return lets the finally block report this failure as
                // an ERROR event.
                result = LaunchResult.FailedToGetIcaFile;

                Tracer.Launch.CallCompletedWithError(e, "Failed to get ICA file");
                String strIcaFileCreationError = $"Failed to get ICA file with Exception : {e}";
                AnalyticsEventSender.Instance.SendLaunchFailureEventsToGA(null, e.Message);
                LaunchUtility.logIcaError(strIcaFileCreationError);
                return result;
            }
            finally
            {
                // Runs after the return value is set in any catch, so the final CAS event and
                // breadcrumb always carry the result of the download.
                LaunchUtils.Utils.LaunchUtility.SaveTimeStampForTelemetry("IFDT");
                // Only Success maps to END, and every other result maps to ERROR. For example,
                // FailedToGetIcaFile is sent as an ERROR event with that result.
                var eventType = result.Equals(LaunchResult.Success) ? EventType.END : EventType.ERROR;
                casSessionLaunchAnalyticsProperties.EventType = eventType;
                casSessionLaunchAnalyticsProperties.LaunchResult = result;

                sessionLaunchEvent.SetConnectionLeasingProperties(casSessionLaunchAnalyticsProperties,
                    launchArgs.BaseLaunchArgs.Store.IsCloudAccount() == true ? bool.TrueString : bool.FalseString,
                    launchArgs.BaseLaunchArgs.Store.GetConnectionLeaseEnabled(),
                    ConfigUtils.IsConnectionLeaseFolderForStoreAndUserPresent(launchArgs.BaseLaunchArgs.Store.StoreGuid, launchArgs.BaseLaunchArgs.Store.UserGuid).ToString(),
                    launchArgs.BaseLaunchArgs.Store.LastClSyncCycleCompletedStatus,
                    launchArgs.BaseLaunchArgs.Store.GetClSyncLastSuccessTime(),
                    launchArgs.BaseLaunchArgs.Store.Lease_LastLeaseSyncStatus,
                    launchArgs.BaseLaunchArgs.Store.GetUserLastLoggedOutTime());
                
                var isCASIcaFileEventSent = sessionLaunchEvent.SendSessionLaunchPOIStatusCasEvent(casSessionLaunchAnalyticsProperties);
                Tracer.Launch.Trace($"Ica file download status: {result} for transactionId: {launchArgs.LaunchContext.TransactionId} sent to" +
                    $" Obrotro Analytics Service successfully: {isCASIcaFileEventSent}");

                AddBreadCrumbForLaunch(launchArgs.LaunchContext.TransactionId,
                       "Ica download for the resource- " + launchArgs.BaseLaunchArgs.OptResource.ToString() +
                       " completed with the status - " + result.ToString());
            }

            // This check runs after the download and before any reconnect or launch, so a
            // cancellation during download never reaches the launcher.
            if (launchArgs.BaseLaunchArgs.LaunchProgressUI.Cancelled)
            {
                Tracer.Launch.Trace("Launch cancelled by user");
                return LaunchResult.ClientCancel;
            }

            this.UpdateLaunchBox(launchArgs.BaseLaunchArgs.LaunchId, CommonResource.LaunchProgressUI_SettingUp, 0, CommonResource.LaunchProgressUI_CheckingDisconnectedSessions, false);

            // Stays 0 unless LaunchAppOrDesktop actually calls launcher.Launch, which is needed to
            // key the PersistentICA handler below.
            int ccmSessionId = 0;

            // .Value reads the nullable result of IsCloudAccount() directly, so this condition
            // expects the store to give a definite answer whenever the first flag is on.
            if (Config.WorkspaceControlReconnectionPromptEnabled &&
                launchArgs.BaseLaunchArgs.Store.IsCloudAccount().Value && Config.SupportWorkspaceControl)
            {
                // In this branch the new session is launched first and reconnection comes after.
                result = LaunchAppOrDesktop(launchArgs, icaFileContents, time, transactionId, out ccmSessionId, clLaunchArgs,
                    sessionLaunchEvent, casSessionLaunchAnalyticsProperties);

                if (launchArgs.BaseLaunchArgs.LaunchProgressUI.Cancelled)
                {
                    Tracer.Launch.Trace("Launch cancelled by user");
                    return LaunchResult.ClientCancel;
                }

                // The reconnect result is only traced and shouldReturn is ignored. The result
                // returned stays the one from LaunchAppOrDesktop.
                var reconnectResult = ReconnectAppOrDesktop(launchArgs, icaFileContents,sessionLaunchEvent, 
                    casSessionLaunchAnalyticsProperties, out var shouldReturn);
                if (reconnectResult != LaunchResult.Success)
                {
                    Tracer.Launch.Trace($"Reconnection failed with the error:{reconnectResult.ToString()}");
                }
            }
            else
            {
                // This branch runs when the prompt is off or the store is not a cloud store, and
                // then reconnection goes first.
                result = ReconnectAppOrDesktop(launchArgs, icaFileContents,sessionLaunchEvent, 
                    casSessionLaunchAnalyticsProperties, out var shouldReturn);
                // Set by ReconnectAppOrDesktop for passthrough and the three abort statuses. The
                // launch then ends with the result it chose, without launching a new session.
                if (shouldReturn)
                {
                    return result;
                }

                if (launchArgs.BaseLaunchArgs.LaunchProgressUI.Cancelled)
                {
                    Tracer.Launch.Trace("Launch cancelled by user");
                    return LaunchResult.ClientCancel;
                }

                // Reached when reconnection did not end the launch, including the
                // ReconnectStatus.Error case.
                result = LaunchAppOrDesktop(launchArgs, icaFileContents, time, transactionId, out ccmSessionId, clLaunchArgs,
                    sessionLaunchEvent, casSessionLaunchAnalyticsProperties);
            }
            // Registration happens after the launch whatever result it had, as long as the
            // resource name matches the configured app.
            if (IsPersistentICAEnabled(launchArgs.ResourceName))
            {
                SessionManager.Instance.RegisterPersistentICA(PersistentICAManager.Instance);
                Tracer.PersistentICA.Trace($"PersistentICA is enabled for resource: {launchArgs.ResourceName}, resourceId: {launchArgs.BaseLaunchArgs.OptResource.RID}, add CCM Session {ccmSessionId} to ICA handler");
                Tracer.PersistentICA.Trace($"ResourceId: {launchArgs.ResourceId}, LaunchBoxId: {launchArgs.BaseLaunchArgs.LaunchProgressUI.launchBoxId}, " +
                    $"LaunchId: {launchArgs.BaseLaunchArgs.LaunchId}, Transactionid: {launchArgs.LaunchContext.TransactionId}");
                // The lambda captures launchArgs and ccmSessionId from this launch, so a relaunch
                // reuses the same argument object. OnPersistentICA changes that object, setting
                // TriggerFromPersistentICAHandler and pointing it at the new launch box.
                var handler = new PersistentICAHandler(launchArgs.BaseLaunchArgs.OptResource.RID, launchArgs.ResourceName, (sender, e) =>
                {
                    OnPersistentICA(sender, e, _launchHelper, launchArgs, ccmSessionId);
                });
                // The handler is keyed by ccmSessionId. That key is 0 when no session was
                // launched, for example when the file was saved, Vprefer was set or the AAD SSO
                // path was taken.
                PersistentICAManager.Instance.RegisterLaunchHandler(ccmSessionId, handler);
            }         
            // The launch box is set to the starting message with cancel disabled, and the progress
            // UI is then disposed before the result is returned.
            UpdateLaunchBoxForResource(launchArgs.BaseLaunchArgs.LaunchId, launchArgs.ResourceName,
                  launchArgs.BaseLaunchArgs.OptResource.ResourceType, false);          
            launchArgs.BaseLaunchArgs.LaunchProgressUI.Dispose();
            return result;
        }

        /// <summary>
        /// postCLExpired is called only when the store is not logged on to its token service. The
        /// method returns Undefined in every case.
        /// </summary>
        public LaunchResult ReconnectToWorkspaceOnCLExpired(IProvider store, Action<IProvider> postCLExpired)
        {
            if (!store.IsLoggedOnToAuthService(store.GetTokenServiceUrl()))
            {
                postCLExpired(store);
            }

            return LaunchResult.Undefined;
        }
        
        /// <summary>
        /// Updates the LaunchBox title and message for the resource being started.
        /// </summary>
        /// <param name="launchId"></param>
        private void UpdateLaunchBoxForResource(uint launchId, string resourceName, ResourceType resourceType, bool isCancelButtonEnabled = true)
        {
            // The same resource string serves as both the title and the format for the body.
            string title = string.Format(CommonResource.LaunchProgressUI_Starting, resourceName);
            string body = string.Format(CommonResource.LaunchProgressUI_Starting, resourceName);
            // Callers in this class pass false, so the cancel button is disabled while the
            // starting message shows.
            this.UpdateLaunchBox(launchId, title, 0, body, isCancelButtonEnabled);
        } 
        private bool IsPersistentICAEnabled(string resourceName)
        {
            // The name must be non-null and match the configured app, ignoring case. With the
            // feature on and "Notepad" configured, "notepad" matches.
            var result = Config.PersistentICAEnabled && resourceName.Equals(Config.PersistICAConfiguredApp, StringComparison.InvariantCultureIgnoreCase);
            Tracer.PersistentICA.Trace($"ResourceName: {resourceName}, ConfiguredApp: {Config.PersistICAConfiguredApp}, Enabled: {result}");
            return result;
        }

        /// <summary>
        /// Called by the PersistentICAHandler registered in LaunchViaICAFile. It receives the
        /// launchArgs and ccmSessionId captured at that launch.
        /// </summary>
        private void OnPersistentICA(object sender, EventArgs e, LaunchHelper launchHelper, LaunchArgs launchArgs, int ccmSessionId)
        {
            var args = e as PersistentICAEventArgs;
            // This expects e to be a PersistentICAEventArgs, because the trace reads its members
            // right after the as-cast.
            Tracer.PersistentICA.Trace($"OnPersistentICA. \"{args.PersistentIcaEvent}\" event received. Args: {args.PersistentIcaEvent} {args.CcmSessionId} {args.ResourceId}. " +
                $"CCMSessionId: {ccmSessionId}");

            // No relaunch starts while the client is shutting down. LaunchViaICAFile checks the
            // same flag before it fetches ICA content.
            if (PersistentICAManager.Instance.IsExiting)
            {
                Tracer.PersistentICA.Trace("CWA is exiting — skipping PersistentICA relaunch.");
                return;
            }

            // Events for other resource ids are ignored.
            if (args.ResourceId == launchArgs.BaseLaunchArgs.OptResource.RID)
            {
                launchArgs.LaunchContext.TriggerFromPersistentICAHandler = true;
                Tracer.PersistentICA.Trace("Restarting the session");
                // Both counts drive the message shown to the user. This method does no retry
                // limiting of its own.
                var maxRetryCount = Config.MaxRetryCountForPersistentICA;
                var retryCount = args.CurrentRetryCount;          
                Tracer.PersistentICA.Trace($"ResourceId: {launchArgs.ResourceId}, LaunchBoxId: {launchArgs.BaseLaunchArgs.LaunchProgressUI.launchBoxId}, " +
                    $"LaunchId: {launchArgs.BaseLaunchArgs.LaunchId}, Transactionid: {launchArgs.LaunchContext.TransactionId}, ResourceName: {launchArgs.ResourceName} maxRetry:{maxRetryCount}, retryCount:{retryCount}");

                using (LaunchProgressUI launchProgressUI = new LaunchProgressUI(""))
                {
                    uint launchBoxId = launchProgressUI.Show(launchArgs.LaunchContext.TransactionId, "", launchArgs.ResourceName);
                    // The value is 0 on the last attempt and 1 otherwise. With a maximum of 3,
                    // attempt 3 passes 0 and attempt 2 passes 1 to SetSSPErrorMsg.
                    int fallbackSuccess = retryCount == maxRetryCount ? 0 : 1;

                    LaunchProgressUI.SetSSPErrorMsg(launchBoxId, CommonResource.LaunchProgressUI_IntermidiateICASessionError, fallbackSuccess);
                    // The first attempt shows the plain relaunch message. Later attempts use the
                    // format string with the current and maximum counts, such as 2 and 3.
                    if (retryCount == 1)
                    {
                        LaunchProgressUI.UpdateLaunchBox(launchBoxId, launchArgs.ResourceName, 0, CommonResource.LaunchProgressUI_ReLaunchingICASession, true);
                    }
                    else
                    {
                        LaunchProgressUI.UpdateLaunchBox(launchBoxId, launchArgs.ResourceName, 0, String.Format(CommonResource.LaunchProgressUI_ReLaunchingICASession_Reattempt, retryCount, maxRetryCount), true);
                    }
                    // This calls LaunchViaICAFile recursively with the captured launchArgs, pointed
                    // at the new launch box. The original clLaunchArgs is not passed on, so a
                    // relaunch never gets CL fallback arguments.
                    launchArgs.BaseLaunchArgs.LaunchProgressUI = launchProgressUI;
                    // The launch id is replaced with the new box id, so every UpdateLaunchBox call
                    // in the nested launch targets the box shown here.
                    launchArgs.BaseLaunchArgs.LaunchId = launchBoxId;
                    LaunchViaICAFile(launchArgs);
                }
            }
        }

        /// <summary>
        /// Hands ICA content to a launcher and returns its result. ccmSessionId is the CCM session
        /// id, or 0 when nothing was launched directly. The analytics arguments are optional, and
        /// the AddingSession event is sent only when they are given.
        /// </summary>
        private LaunchResult LaunchAppOrDesktop(LaunchArgs launchArgs, string icacontent, string launchTime, string launchedFrom, out int ccmSessionId,
            Dictionary<string, string> clLaunchArgs = null, SessionLaunchEvent sessionLaunchEvent = null,
            SessionLaunchAnalyticsProperties sessionLaunchAnalyticsProperties = null)
        {
            // Setting these first means the Vprefer path returns Success with a session id of 0.
            ccmSessionId = 0;
            var result = LaunchResult.Success;

            //Flag for overriding user preference to always launch via virtual channel
            if (!launchArgs.LaunchContext.Vprefer)
            {
                try
                {
                    // The file location comes from the app command line. The AAD SSO registry
                    // value below may replace it.
                    string fileLocation = LaunchUtility.GetIcaFilePath(launchArgs.LaunchContext.AppCommandLine);
                    if (Config.AADSSOEnabled)
                    {
                        //Check if ICa file for AADSSO case exists
                        // A path stored in the registry replaces both the fetched ICA content and
                        // the file location. It is read on every launch while AAD SSO is on, not
                        // only for Azure AD logons.
                        string aadSsoIcaFilePath = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Obrotro\Lanrora\", "AadSso_IcaFile", null);
                        // When the value is set, the file's directory becomes FileLocation and its
                        // text replaces both icacontent and OriginalIcaContent. A path that cannot
                        // be read throws and ends as FailedToCreateIcaFile.
                        if (!string.IsNullOrEmpty(aadSsoIcaFilePath))
                        {
                            fileLocation = Path.GetDirectoryName(aadSsoIcaFilePath);
                            string icaContentsFromFile = File.ReadAllText(aadSsoIcaFilePath);
                            icacontent = icaContentsFromFile;
                            launchArgs.OriginalIcaContent = icaContentsFromFile;
                        }
                    }

                    //Decide the kind of ICA launcher- Launching or Saving as file
                    ICALauncherType launcherType = (launchArgs.LaunchContext.IsIcaFileTobeSaved || launchArgs.LaunchContext.IsCallFromStorebrowse) ? ICALauncherType.Save : ICALauncherType.Launch;
                    // With IsCallFromStorebrowse set and IsIcaFileTobeSaved clear, the Save
                    // launcher is picked and its Launch method is still called below.
                    IICALauncher launcher = LauncherFactory.GetICALauncher(launcherType);

                    // A null LaunchCancelUrl becomes an empty string, and a null
                    // OriginalIcaContent also becomes empty.
                    LauncherContext launcherContext = new LauncherContext()
                    {
                        Content = icacontent,
                        CmdLine = launchArgs.LaunchContext.AppCommandLine,
                        StoreURL = launchArgs.BaseLaunchArgs.Store.ConfigURL,
                        StoreSR = launchArgs.BaseLaunchArgs.Store.ServiceRecordId,
                        Username = launchArgs.BaseLaunchArgs.Store.UserName,
                        LaunchTime = launchTime,
                        FileLocation = fileLocation,
                        IsCloudStore = (launchArgs.BaseLaunchArgs.Store.IsCloudAccount() == true).ToString(),
                        IsCallFromStorebrowse = launchArgs.LaunchContext.IsCallFromStorebrowse,
                        LaunchCancelUrl = launchArgs.BaseLaunchArgs.OptResource.LaunchCancelUrl != null ?
                                            launchArgs.BaseLaunchArgs.OptResource.LaunchCancelUrl.ToString() : string.Empty,
                        OriginalIcaContent = launchArgs.OriginalIcaContent ?? string.Empty
                    };

                    // Track CWA processing time when the ICA file is passed to wfcrun32.exe/SSON for launch.
                    LaunchUtility.SaveTimeStampForTelemetry("IFET");

                    //Prepare the launcher
                    launcher.PrepareICA(launcherContext);
                    // clLaunchArgs may be null, as it is for PersistentICA relaunches.
                    launcher.SetCLArgsForFallback(clLaunchArgs);

                    //Launch the process
                    AddBreadCrumbForLaunch(launchArgs.LaunchContext.TransactionId, "Ica file handover to the engine");

                    // In the AAD SSO branch the controller takes over the launch, so ccmSessionId
                    // stays 0 and no AddingSession event is sent.
                    if (Config.AADSSOEnabled && launcher.IsAzureADLogonType())
                    {
                        Tracer.Misc.Trace($"In {nameof(LaunchMode)}, calling {nameof(AADSSO.AADSSOController.HandleAADSSOLaunch)}");
                        AADSSO.AADSSOController.GetInstance().HandleAADSSOLaunch(launcher, launchArgs.LaunchContext.TransactionId,
                            launchArgs.LaunchContext.IsIcaFileTobeSaved, launchedFrom, launchArgs.BaseLaunchArgs.Store);
                    }
                    else
                    {
                        // When the file is only being saved, Launch is skipped and no session id
                        // is produced.
                        if (!launchArgs.LaunchContext.IsIcaFileTobeSaved)
                        {
                            ccmSessionId = launcher.Launch(launchedFrom, launchArgs.LaunchContext.TransactionId, launchArgs.BaseLaunchArgs.OptResource);
                            // The event is sent only when a session was created and analytics
                            // properties were supplied. The sessionLaunchEvent argument must then
                            // be non-null as well.
                            if (ccmSessionId != 0 && sessionLaunchAnalyticsProperties != null)
                            {
                                sessionLaunchAnalyticsProperties.EventType = EventType.PROGRESS;
                                sessionLaunchAnalyticsProperties.LaunchResult = LaunchResult.AddingSession;

                                sessionLaunchEvent.SetConnectionLeasingProperties(sessionLaunchAnalyticsProperties,
                                    launchArgs.BaseLaunchArgs.Store.IsCloudAccount() == true ? bool.TrueString : bool.FalseString,
                                    launchArgs.BaseLaunchArgs.Store.GetConnectionLeaseEnabled(),
                                    ConfigUtils.IsConnectionLeaseFolderForStoreAndUserPresent(launchArgs.BaseLaunchArgs.Store.StoreGuid, launchArgs.BaseLaunchArgs.Store.UserGuid).ToString(),
                                    launchArgs.BaseLaunchArgs.Store.LastClSyncCycleCompletedStatus,
                                    launchArgs.BaseLaunchArgs.Store.GetClSyncLastSuccessTime(),
                                    launchArgs.BaseLaunchArgs.Store.Lease_LastLeaseSyncStatus,
                                    launchArgs.BaseLaunchArgs.Store.GetUserLastLoggedOutTime());

                                var isCASIcaFileIsHandedOverEventSent = sessionLaunchEvent.SendSessionLaunchPOIStatusCasEvent(sessionLaunchAnalyticsProperties);
                                Tracer.Launch.Trace($"Ica file handover to the engine for transactionId: {sessionLaunchAnalyticsProperties.TransactionId} sent to Obrotro Analytics Service" +
                                   $" successfully: {isCASIcaFileIsHandedOverEventSent}");
                            }
                        }                      

                        // Worksapce Control may miss the focus. Grant rights explicitly
                        Lanrora.LaunchUtils.Utils.LaunchUtility.AllowSetForegroundWindowToWfcrun32();
                    }                    
                }
                catch (CCMErrorException ccmException)
                {
                    // CCM failures are mapped per transaction by LaunchErrorHandler, like on the
                    // CL path.
                    Tracer.Launch.CallCompletedWithError(ccmException, "Error launching the ICA file");
                    LaunchUtility.logIcaError("Failed to launch the resource due to the following CCM error : " + ccmException.ToString());
                    return LaunchErrorHandler.Instance.GetCCMExceptiontoLaunchResult(launchArgs.LaunchContext.TransactionId, ccmException);
                }
                catch (Exception e)
                {
                    // Every other failure in preparing or handing over the content, including
                    // reading the AAD SSO file, becomes FailedToCreateIcaFile.
                    Tracer.Launch.CallCompletedWithError(e, "Error launching the ICA file");
                    LaunchUtility.logIcaError("Failed to create ICAFile contents with Exception : " + e.ToString());
                    return LaunchResult.FailedToCreateIcaFile;
                }

            }
            else
            {
                // With Vprefer set nothing is launched, and the method still returns Success.
                Tracer.Launch.Trace("VPrefer is set as true so not launching server file");
            }
            return result;
        }

        /// <summary>
        /// Returns Success with shouldReturn false unless a reconnect action exists and either
        /// passthrough blocks the app or the action returns an abort status.
        /// </summary>
        private LaunchResult ReconnectAppOrDesktop(LaunchArgs launchArgs, string icacontent , SessionLaunchEvent sessionLaunchEvent,
            SessionLaunchAnalyticsProperties sessionLaunchAnalyticsProperties,out bool shouldReturn)
        {
            var result = LaunchResult.Success;
            shouldReturn = false;
            // With no reconnect action configured, reconnection is skipped and the launch carries
            // on.
            if (launchArgs.IcaReconnectAction != null)
            {
                // The app name from the ICA content is checked against the passthrough helper.
                // Passthrough ends the launch before the reconnect action.
                var app = LaunchUtility.GetInternalNameFromICAFileContent(icacontent);
                // The internal app name from the ICA content decides passthrough. A blocked app
                // ends the launch with Passthrough before the reconnect action runs.
                if(!launchArgs.BaseLaunchArgs.State.PassthroughHelper.IsAppLaunchAllowed(app))
                {
                    string exceptionMessage = string.Format("Connection to {0} has been aborted because it is a connection to the current session.", app);
                    Tracer.Launch.Trace(exceptionMessage);
                    result = LaunchResult.Passthrough;
                    shouldReturn = true;
                    return result;
                }
                if (!launchArgs.LaunchContext.Vprefer)
                {
                    var status = ReconnectStatus.Undefined;
                    try
                    {
                        // The action receives the UI, error and analytics delegates so it can
                        // drive its own prompts and events.
                        status = launchArgs.IcaReconnectAction(launchArgs.BaseLaunchArgs.Store, app, CreateAndShow, UpdateLaunchBox, NotifyLaunchError, SetLaunchErrorCode, AddBreadCrumbForLaunch, sessionLaunchEvent, sessionLaunchAnalyticsProperties);
                    }
                    catch (Exception e)
                    {
                        Tracer.Launch.Trace(TraceKind.Info | TraceKind.Error, "Reconnect Launch failed {0}", e.Message);
                        Tracer.Launch.Error(e, "Exception detail");
                        // An exception from the action is treated as ReconnectStatus.Error. It
                        // does not set shouldReturn, so the caller goes on to a fresh launch.
                        status = ReconnectStatus.Error;
                    }

                    // Abort ends the launch as Undefined. AbortClic ends it as ClientCancel and
                    // clears ReconnectionInProgress. AbortButTreatedAsSuccess ends it as Success.
                    // Any other status lets the launch continue.
                    if (status == ReconnectStatus.Abort)
                    {
                        Tracer.Launch.Trace("Reconnect triggered abort");
                        shouldReturn = true;
                        result = LaunchResult.Undefined;
                    }
                    else if (status == ReconnectStatus.AbortClic)
                    {
                        Tracer.Launch.Trace("Reconnect triggered abort");
                        shouldReturn = true;
                        LaunchUtility.ReconnectionInProgress = false;
                        result = LaunchResult.ClientCancel;
                    }
                    else if (status == ReconnectStatus.AbortButTreatedAsSuccess)
                    {
                        Tracer.Launch.Trace("Reconnect found app. abort launch but treat as success");
                        shouldReturn = true;
                        result = LaunchResult.Success;
                    }

                    // Error clears the reconnection flag but still returns Success with
                    // shouldReturn false.
                    if (status == ReconnectStatus.Error)
                    {
                        LaunchUtility.ReconnectionInProgress = false;
                    }
                }
                else
                {
                    Tracer.Launch.Trace("VPrefer is set as true so not reconnecting to server and launching it");
                }
            }
            return result;
        }   

        /// <summary>
        /// Reacts to CL resolution events raised by the ProgressUIHandler set up in
        /// HandleProgressUI.
        /// </summary>
        private void HandleLaunchBoxStatus(object sender, CLResolutionEventArgs e, uint id, string resourceName, uint progressCount)
        {
            Tracer.Launch.Trace("Handling the LaunchBox Status for " + resourceName + " with " + id);
            // Earlier and Recently states cancel the launch box without the second flag. Every
            // other state refreshes it with the current try count as the progress value and an
            // empty message.
            if (e.state == CLResolutionEventArgs.CLResolutionState.Earlier ||
                e.state == CLResolutionEventArgs.CLResolutionState.Recently)
            {
                Tracer.Launch.Trace("Cancelling the LaunchBox Status of Id - " + id);
                this.CancelLaunch(id, false);
            }
            else
            {
                Tracer.Launch.Trace("Updating the LaunchBox Status of Id - " + id);
                this.UpdateLaunchBox(id, resourceName, progressCount, "",true);
            }
        }

        /// <summary>
        /// id is returned unchanged, so callers get back the launch id they passed in.
        /// </summary>
        private uint HandleProgressUI(string displayName, uint id)
        {
            ProgressUIHandler progressUIHandler = new ProgressUIHandler(Config.ProgressUIDisplayTimeout);
            // GetCLResolutionTryCount is called each time an event fires, so the box shows the
            // count at that moment, not at subscription.
            progressUIHandler.OnCLResolutionEvent += (sender, e) => HandleLaunchBoxStatus(sender, e, id, displayName, progressUIHandler.GetCLResolutionTryCount());
            // The handler is stored under id in a static registry, which lets SetCLSessionId
            // attach the real session to it after the CL launch.
            ProgressUIHandler.Add(id, progressUIHandler);
            return id;
        }

        /// <summary>
        /// Launches the prepared ICA content unless it is being saved, then registers a
        /// CcmLaunchHandler that sends the AAD token result to CCM when that session raises its
        /// event. It returns true only when a non-empty access token came back.
        /// </summary>
        private bool ProcessAADSSOTokenResponse(Task<Dictionary<string, string>> task, bool isIcaFileTobeSaved, IICALauncher launcher, string launchedFrom, string transactionId)
        {
            bool success = false;
            Dictionary<string, string> response = new Dictionary<string, string>();
            // A cancelled or faulted task leaves the response empty. The launch still goes ahead
            // and the handler gets an empty token.
            if (task.IsCanceled || task.IsFaulted)
            {
                Tracer.Launch.Error(transactionId + ": Failed to get AzureAD access token");
            }
            else
            {
                response = task.Result;
            }

            int ccmSessionId = 0;
            if (!isIcaFileTobeSaved)
            {
                // No resource is passed here, unlike the Launch call in LaunchAppOrDesktop.
                ccmSessionId = launcher.Launch(launchedFrom, transactionId, null);
            }

            string accessToken = string.Empty;
            string aadNonce = string.Empty;

            // An access-token entry wins over an error entry. An empty token is still passed on
            // but leaves success false.
            if (response.ContainsKey(AADSSO.AADSSOController.accessToken))
            {
                accessToken = response[AADSSO.AADSSOController.accessToken];
                if (!string.IsNullOrEmpty(accessToken))
                {
                    success = true;
                }
            }
            else if (response.ContainsKey(AADSSO.AADSSOController.error))
            {
                string error = string.Empty;
                if (string.IsNullOrEmpty(response[AADSSO.AADSSOController.error]))
                {
                    error = "Error in fetching AAD access token. Correlation Id : " + transactionId;
                }
                else
                {
                    error = response[AADSSO.AADSSOController.error] + " Correlation Id : " + transactionId;
                }
                // The error is wrapped as a JSON-like string. An error "X" with transaction "T"
                // gives {"error":"X Correlation Id : T"}.
                accessToken = string.Format("{{\"error\":\"{0}\"}}", error);
            }

            // The nonce is optional and stays empty when the response lacks it.
            if (response.ContainsKey(AADSSO.AADSSOController.aadNonce))
            {
                aadNonce = response[AADSSO.AADSSOController.aadNonce];
            }

            Lanrora.BaseClassLibrary.AADSSO.CcmLaunchHandler handler = new Lanrora.BaseClassLibrary.AADSSO.CcmLaunchHandler();
            // The lambda captures the token, nonce and transaction id now. HandleAADSSOnEvent
            // receives them when the event fires.
            handler.OnAADSSOEvent += (sender, e) => LaunchUtils.CCM.CCM.HandleAADSSOnEvent(sender, e, transactionId, accessToken, aadNonce);
            // The handler is keyed by ccmSessionId, which is 0 when the file was only saved.
            Lanrora.BaseClassLibrary.AADSSO.CcmLaunchHandler.Add(ccmSessionId, handler);

            Lanrora.LaunchUtils.Utils.LaunchUtility.AllowSetForegroundWindowToWfcrun32();
            
            return success;
        }

        /// <summary>
        /// Same inputs as ProcessAADSSOTokenResponse, but it takes the response dictionary directly
        /// instead of a task that produces it.
        /// </summary>
        public delegate void HandleLaunch(bool isIcaFileTobeSaved, IICALauncher launcher, string launchedFrom,
            string transactionId, Dictionary<string, string> response);
    }
}
