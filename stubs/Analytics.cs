// Stand-in for the analytics libraries (GA through Analytics.CtxAnalytics, CAS through
// SessionLaunchEvent and AnalyticsEventService): each event is written to the log as one line; a
// CAS event is sent only when the store has an analytics URL, and the result says whether it was.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using EvriVan;
using Lanrora.Logger;

namespace Analytics
{
    public interface ICtxAnalytics
    {
        void LogEvent(string category, string action, string label, int value);
    }

    public class CtxAnalytics : ICtxAnalytics
    {
        private static readonly CtxAnalytics _instance = new CtxAnalytics();

        public static CtxAnalytics GetAnalytics() => _instance;

        public void LogEvent(string category, string action, string label, int value)
        {
            Tracer.Misc.Trace($"GA event: category={category} action={action} label={label} value={value}");
        }
    }

    public static class CtxAnalyticsConst
    {
        public const string CATEGORY_SESSION_FAILURE = "SessionFailure";
        public const string ACTION_ICALAUNCH_FAILURE = "ICALaunchFailure";
        public const string CATEGORY_HDX_SESSION = "HDXSession";
        public const string ACTION_QUICK_LAUNCH = "QuickLaunch";
        public const string LABEL_SILENT_SESSION_CONNECTED = "SilentSessionConnected";
    }
}

namespace Lanrora.BaseClassLibrary.SessionLaunchEvent
{
    public enum EventType
    {
        PROGRESS,
        END,
        ERROR,
        LaunchStatus
    }

    public class SessionLaunchAnalyticsProperties
    {
        public string TransactionId { get; set; }
        public string UserSAMAccountName { get; set; }
        public string ResourceId { get; set; }
        public string ResourceName { get; set; }
        public string CwaVersion { get; set; }
        public string WindowsVersion { get; set; }
        public bool LaunchedFromPersistentICAHandler { get; set; }
        public string UserId { get; set; }
        public string UserUPN { get; set; }
        public string UserSID { get; set; }
        public EventType EventType { get; set; }
        public LaunchResult LaunchResult { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorCodeDescription { get; set; }
        public string Recommendation { get; set; }
        public string ConnectionLeasing { get; set; }
    }

    public class SessionLaunchEvent
    {
        private readonly string _storeUrl;
        private readonly bool _isCASEnabled;

        public SessionLaunchEvent(Analytics.ICtxAnalytics analytics, string storeUrl, string serviceRecordId, string userName, bool isCASEnabled)
        {
            _storeUrl = storeUrl;
            _isCASEnabled = isCASEnabled;
        }

        public void SetConnectionLeasingProperties(SessionLaunchAnalyticsProperties properties, string isCloudStore, string leaseEnabled,
            string leaseFolderPresent, string lastSyncStatus, string lastSyncTime, string leaseSyncStatus, string lastLoggedOutTime)
        {
            properties.ConnectionLeasing = $"cloud={isCloudStore} enabled={leaseEnabled} folder={leaseFolderPresent} syncStatus={lastSyncStatus} " +
                $"syncTime={lastSyncTime} leaseSyncStatus={leaseSyncStatus} loggedOut={lastLoggedOutTime}";
        }

        public bool SendSessionLaunchPOIStatusCasEvent(SessionLaunchAnalyticsProperties p)
        {
            if (!_isCASEnabled)
            {
                return false;
            }
            Tracer.Misc.Trace($"CAS event: {p.EventType} {p.LaunchResult} store={_storeUrl} transactionId={p.TransactionId} resource={p.ResourceName} " +
                $"errorCode={p.ErrorCode} description={p.ErrorCodeDescription} recommendation={p.Recommendation} {p.ConnectionLeasing}");
            return true;
        }
    }
}

namespace Lanrora.BaseClassLibrary.SessionAnalyticsEvent
{
    public enum CASEventCode
    {
        UnrecognizedEvent,
        SaaSLaunchSuccess,
        SaaSLaunchFailure,
        SaaSLaunchAppSpecificFailure
    }

    public class AnalyticsEventService
    {
        private readonly string _storeUrl;
        private readonly bool _shouldUpload;

        public AnalyticsEventService(Analytics.ICtxAnalytics analytics, string storeUrl, string serviceRecordId, string userName, bool shouldUpload)
        {
            _storeUrl = storeUrl;
            _shouldUpload = shouldUpload;
        }

        public bool SendAnalyticsEvent(CASEventCode code, string userName, string transactionId, string appName, string status)
        {
            if (!_shouldUpload)
            {
                return false;
            }
            Tracer.Misc.Trace($"CAS event: {code} store={_storeUrl} transactionId={transactionId} app={appName} status={status}");
            return true;
        }
    }
}

namespace UtilityDotNet
{
    public class CWAHelper
    {
        public string GetAppVersionForWindows() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;

        public string GetOSTypeForWindows() => RuntimeInformation.OSDescription;
    }
}
