using Lanrora.BaseClassLibrary;
using Lanrora.BaseClassLibrary.SessionLaunchEvent;
using EvriVan.Models;
using Lanrora.Logger;
using Lanrora.Model;
using Analytics;
using UtilityDotNet;
using System;
using System.Collections.Generic;

namespace EvriVan
{
    /// <summary>
    /// Wrapper class responsible for sending the launch analytics events.
    /// Follows a singleton pattern to ensure a single instance is used throughout the application.
    /// This class sends the events to both GA and CAS.
    /// GA events are sent using the CtxAnalytics framework.
    /// CAS events are sent using the SessionLaunchEvent class.
    /// </summary>
    public class AnalyticsEventSender
    {
        /// <summary>
        /// Lazily created shared instance; _ctxAnalytics is static, so every caller shares the same
        /// analytics sink.
        /// </summary>
        private static AnalyticsEventSender _instance;
        private static ICtxAnalytics _ctxAnalytics;

        private AnalyticsEventSender()
        {
        }

        // Singleton class instance
        public static AnalyticsEventSender Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AnalyticsEventSender();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Initializes the analytics event sender.
        /// </summary>
        /// <param name="ctxAnalytics">ICtxAnalytics instance to be passed from the Launcher</param>
        public void Initialize(ICtxAnalytics ctxAnalytics)
        {
            _ctxAnalytics = ctxAnalytics;
        }

        /// <summary>
        /// Sends a launch failure event to GA if there is an error while launching the session.
        /// </summary>
        /// <param name="launchResults">Ordered list of LaunchResults.</param>
        /// <param name="label">Introspection timeout event fired before the launch could be attempted.</param>
        public void SendLaunchFailureEventsToGA(List<LaunchResult> launchResults = null, string label = null)
        {
            // If Initialize was never called, fall back to the global analytics instance and cache
            // it for later calls.
            if (_ctxAnalytics == null)
            {
                Tracer.Launch.Error("AnalyticsEventSender is not initialized to send the events.");
                _ctxAnalytics = CtxAnalytics.GetAnalytics();
            }

            // If there is a label (Introspection timeout, other errors which may occur before launch),
            // fire the event
            if (label != null)
            {
                // The label event is independent of launchResults, so one call can send both
                // kinds. With both arguments null, nothing is sent.
                _ctxAnalytics.LogEvent(
                    CtxAnalyticsConst.CATEGORY_SESSION_FAILURE,
                    CtxAnalyticsConst.ACTION_ICALAUNCH_FAILURE,
                    label,
                    1);
            }

            if (launchResults != null)
            {
                // Remove the launch success result and log all other failure results to GA
                launchResults.RemoveAll(isLaunchSuccess);
                // RemoveAll above changes the caller's list in place, so Success entries are gone
                // after this call. One GA event is sent per remaining result, duplicates included,
                // labelled with the enum name.
                foreach (LaunchResult result in launchResults)
                {
                    _ctxAnalytics.LogEvent(
                    CtxAnalyticsConst.CATEGORY_SESSION_FAILURE,
                    CtxAnalyticsConst.ACTION_ICALAUNCH_FAILURE,
                    result.ToString(),
                    1);
                }
            }
        }

        public void SendLaunchFailureEventsToCAS(List<LaunchResult> launchResults, IProvider store,
            LaunchContext launchContext, IResource optResource)
        {
            try
            {
                if (launchResults != null)
                {
                    // Same in-place removal as the GA path. A list already filtered by that path
                    // passes through unchanged.
                    launchResults.RemoveAll(isLaunchSuccess);
                    foreach (LaunchResult result in launchResults)
                    {
                        // A fresh event and property set is built for each failed result. A null
                        // store, launchContext or optResource throws here, and the catch below
                        // then drops all remaining results.
                        SessionLaunchEvent sessionLaunchEvent = new SessionLaunchEvent(
                            CtxAnalytics.GetAnalytics(),
                            store.ConfigURL,
                            store.ServiceRecordId,
                            store.UserName,
                            store.GetAnalyticsStoreURL() != null);

                        CWAHelper cwaHelper = new CWAHelper();
                        SessionLaunchAnalyticsProperties launchPOIProperties = new SessionLaunchAnalyticsProperties
                        {
                            TransactionId = launchContext.TransactionId,
                            UserSAMAccountName = store.UserName,
                            ResourceId = launchContext.ObrotroId,
                            ResourceName = optResource.FriendlyName,
                            CwaVersion = cwaHelper.GetAppVersionForWindows(),
                            WindowsVersion = cwaHelper.GetOSTypeForWindows(),
                            LaunchedFromPersistentICAHandler = launchContext.TriggerFromPersistentICAHandler,
                        };

                        UserInfo userInfo = store.GetUserInfo(false);
                        if (userInfo != null)
                        {
                            launchPOIProperties.UserId = userInfo.UserOid;
                            launchPOIProperties.UserUPN = userInfo.UserUPN;
                            launchPOIProperties.UserSID = userInfo.UserSID;
                        }
                        else
                        {
                            Tracer.Launch.Error("Failed to fetch user info (UserOid, UserUPN & UserSID).");
                        }

                        // Get the CCM error code
                        string ccmErrorCode = LaunchErrorHandler.Instance.GetCCMErrorCode(launchContext.TransactionId);
                        
                       // The code is chosen from the whole list, not the current result, so every
                       // event in this call carries the same ErrorCode. If a connection-manager
                       // failure has an empty CCM code, the HttpError branch is tried next.
                       if (launchResults.Contains(LaunchResult.FailedConnectionManagerConnection) && !string.IsNullOrEmpty(ccmErrorCode))
                        {
                            launchPOIProperties.ErrorCode = ccmErrorCode;
                        }
                        else if (launchResults.Contains(LaunchResult.HttpError))
                        {
                            string resolvedErrorCode =
                                LaunchErrorHandler.Instance.GetExtendedErrorCode(launchContext.TransactionId);
                            // Stored as an empty string rather than null when no extended code
                            // exists.
                            launchPOIProperties.ErrorCode = !String.IsNullOrEmpty(resolvedErrorCode) ? resolvedErrorCode : String.Empty;
                        }
                        else
                        {
                            launchPOIProperties.ErrorCode = String.Empty;
                            Tracer.Launch.Trace("No error code found for transactionId: " + launchContext.TransactionId);
                        }

                        //Connection Leasing Properties
                        sessionLaunchEvent.SetConnectionLeasingProperties(launchPOIProperties,
                            store.IsCloudAccount() == true ? bool.TrueString : bool.FalseString,
                            store.GetConnectionLeaseEnabled(),
                            ConfigUtils.IsConnectionLeaseFolderForStoreAndUserPresent(
                                store.StoreGuid,
                                store.UserGuid).ToString(),
                            store.LastClSyncCycleCompletedStatus,
                            store.GetClSyncLastSuccessTime(),
                            store.Lease_LastLeaseSyncStatus,
                            store.GetUserLastLoggedOutTime());

                        // The cloud-account flag sent above is "False" when IsCloudAccount()
                        // returns null. ErrorCodeDescription is just the enum name, the same text
                        // as the GA label.
                        launchPOIProperties.EventType = EventType.LaunchStatus;
                        launchPOIProperties.LaunchResult = result;
                        launchPOIProperties.Recommendation = LaunchErrorHandler.Instance.GetRecommendation(result, launchContext.TransactionId);
                        launchPOIProperties.ErrorCodeDescription = result.ToString();

                        // The success flag is only logged. A failed send does not stop the loop.
                        bool success = sessionLaunchEvent.SendSessionLaunchPOIStatusCasEvent(launchPOIProperties);

                        Tracer.Launch.Trace("LaunchStatus: " + result.ToString() 
                            + " for transactionId: " + launchContext.TransactionId + " sent to Obrotro Analytics Service successfully: " + success);
                    }
                }
            }
            catch(Exception e)
            {
                // Exceptions never reach the caller; one failure skips every result after it.
                Tracer.Launch.Error(e, "Error while sending launch failure event to CAS");
            }
        }

        //Method to remove launch success event code while sending launch failure events
        private static bool isLaunchSuccess(LaunchResult launchResult)
        {
            // Predicate for RemoveAll in both send methods.
            return launchResult == LaunchResult.Success;
        }
    }
}
