// Stand-in for the store server and its client library (Lanrora.Model, Lanrora.DeliveryServicesClient):
// the store's data is a JSON file (see stubs/store.json); an ICA file is the text the file holds
// for the resource, or a CommsError of the ErrorType the file names. Events sent to the store go to
// the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrora.Logger;
using Lanrora.Model;
using Newtonsoft.Json;

namespace Lanrora.Model
{
    public enum ResourceType
    {
        Application,
        Desktop,
        Content
    }

    public enum ErrorType
    {
        AppRemoved,
        LimitCountExceeded,
        NotDownloaded,
        NotLicensed,
        UnableToContactSvc,
        ServerAppRestricted,
        AppDisabled,
        AppNotFound,
        COMMSMAXINSTANCESEXCEEDED_TOTAL,
        COMMSMAXINSTANCESEXCEEDED_USER,
        COMMSMAXINSTANCESEXCEEDED_MACHINE,
        COMMSMAXINSTANCESEXCEEDED_ENTITLEMENT,
        COMMSPREPARERESULTFAILED,
        COMMSPREPARERESULTOVERLOAD,
        COMMSPREPARERESULTCREDSNOTSUPPORTED,
        COMMSPREPARERESULTPROTOCOLMISMATCH,
        AppProtectedDesktopAvailable,
        CommsNoSessionToReconnect,
        CommsSpinUpFailed,
        CommsApplicationDisabled,
        CommsGeneralFail,
        ConnectionTimeout,
        HttpConnectionError,
        NetworkError
    }

    public class CommsError : Exception
    {
        public CommsError(ErrorType failureType, string errorId = null)
            : base("The store answered " + failureType + (string.IsNullOrEmpty(errorId) ? string.Empty : " (" + errorId + ")"))
        {
            FailureType = failureType;
            ErrorId = errorId;
        }

        public ErrorType FailureType { get; }
        public string ErrorId { get; }
        public bool WasCancelled { get; set; }
        public bool WasCertificateError { get; set; }
        public bool ShowAsCouldNotContactStore { get; set; }
    }

    public class UserInfo
    {
        public string UserOid { get; set; }
        public string UserUPN { get; set; }
        public string UserSID { get; set; }
    }

    public class ProviderSettings
    {
        public int LaunchTimeout { get; set; }
    }

    public class LeaseData
    {
        public string ResourceKey { get; set; }
        public string Preference { get; set; }
        public bool Supported { get; set; }
        public string Type { get; set; }
        public double Version { get; set; }
        public string DisplayName { get; set; }
    }

    public interface IResource
    {
        string RID { get; }
        string FriendlyName { get; }
        ResourceType ResourceType { get; }
        Uri LaunchCancelUrl { get; }
        string CitrixBrowserResourceID { get; }
        string Url { get; }
        string SSOUrl { get; }
        LeaseData Lease { get; }
    }

    public interface IProvider
    {
        string ID { get; }
        string FriendlyName { get; }
        string ConfigURL { get; }
        string ServiceRecordId { get; }
        string UserName { get; }
        string StoreGuid { get; }
        string UserGuid { get; }
        string NgsCookie { get; }
        ProviderSettings Settings { get; }
        string LastClSyncCycleCompletedStatus { get; }
        string Lease_LastLeaseSyncStatus { get; }
        bool? IsCloudAccount();
        string GetAnalyticsStoreURL();
        UserInfo GetUserInfo(bool returnLogin);
        string GetConnectionLeaseEnabled();
        string GetClSyncLastSuccessTime();
        string GetUserLastLoggedOutTime();
        string GetProperty(string name);
        Uri GetNgsPolicyURL();
        string GetSecureBrowserPolicyUrl();
        void GetDSAuthSecondaryToken(string url, ref string token, bool forceRefresh);
        void SetSaasContextInformation(string authDomain, string ngsPolicyUrl, string resourceId, string ssoUrl, string url);
        string GetTokenServiceUrl();
        bool IsLoggedOnToAuthService(string tokenServiceUrl);
        void SendCancelOrErrorEventToStorefront(string transactionId, string cancelUrl, string reason, string reasonText);
    }

    public interface IICAProvider : IProvider
    {
        string GetICAFile(string resourceId, string transactionId);
    }

    public class PassthroughHelper
    {
        /// <summary>
        /// Plain: there is never a current session to pass through here.
        /// </summary>
        public bool IsAppLaunchAllowed(string app)
        {
            return true;
        }
    }

    public interface IGlobalState
    {
        IEnumerable<IProvider> Stores { get; }
        IEnumerable<IResource> Resources { get; }
        PassthroughHelper PassthroughHelper { get; }
    }
}

namespace Lanrora.DeliveryServicesClient
{
    public class Resource : IResource
    {
        [JsonProperty("id")] public string RID { get; set; }
        [JsonProperty("name")] public string FriendlyName { get; set; }
        [JsonProperty("type")] public ResourceType ResourceType { get; set; }
        [JsonProperty("launchCancelUrl")] public Uri LaunchCancelUrl { get; set; }
        [JsonProperty("browserResourceId")] public string CitrixBrowserResourceID { get; set; }
        [JsonProperty("url")] public string Url { get; set; }
        [JsonProperty("ssoUrl")] public string SSOUrl { get; set; }
        [JsonProperty("lease")] public LeaseData Lease { get; set; }
        [JsonProperty("ica")] public string[] IcaLines { get; set; }
        [JsonProperty("icaError")] public ErrorType? IcaError { get; set; }
        [JsonProperty("errorId")] public string ErrorId { get; set; }

        public override string ToString() => FriendlyName;
    }

    public class Provider : IICAProvider
    {
        [JsonProperty("id")] public string ID { get; set; }
        [JsonProperty("name")] public string FriendlyName { get; set; }
        [JsonProperty("configURL")] public string ConfigURL { get; set; }
        [JsonProperty("serviceRecordId")] public string ServiceRecordId { get; set; }
        [JsonProperty("userName")] public string UserName { get; set; }
        [JsonProperty("storeGuid")] public string StoreGuid { get; set; }
        [JsonProperty("userGuid")] public string UserGuid { get; set; }
        [JsonProperty("ngsCookie")] public string NgsCookie { get; set; }
        [JsonProperty("settings")] public ProviderSettings Settings { get; set; } = new ProviderSettings();
        [JsonProperty("lastClSyncStatus")] public string LastClSyncCycleCompletedStatus { get; set; }
        [JsonProperty("lastLeaseSyncStatus")] public string Lease_LastLeaseSyncStatus { get; set; }
        [JsonProperty("lastClSyncTime")] public string LastClSyncTime { get; set; }
        [JsonProperty("lastLoggedOutTime")] public string LastLoggedOutTime { get; set; }
        [JsonProperty("cloud")] public bool Cloud { get; set; }
        [JsonProperty("analyticsURL")] public string AnalyticsURL { get; set; }
        [JsonProperty("connectionLeaseEnabled")] public bool ConnectionLeaseEnabled { get; set; }
        [JsonProperty("loggedOn")] public bool LoggedOn { get; set; } = true;
        [JsonProperty("tokenServiceURL")] public string TokenServiceURL { get; set; }
        [JsonProperty("ngsPolicyURL")] public Uri NgsPolicyURL { get; set; }
        [JsonProperty("secureBrowserPolicyURL")] public string SecureBrowserPolicyURL { get; set; }
        [JsonProperty("properties")] public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        [JsonProperty("user")] public UserInfo User { get; set; }
        [JsonProperty("resources")] public List<Resource> Resources { get; set; } = new List<Resource>();

        public static Provider Load(string path)
        {
            return JsonConvert.DeserializeObject<Provider>(File.ReadAllText(path));
        }

        public bool? IsCloudAccount() => Cloud;
        public string GetAnalyticsStoreURL() => AnalyticsURL;
        public UserInfo GetUserInfo(bool returnLogin) => User;
        public string GetConnectionLeaseEnabled() => ConnectionLeaseEnabled.ToString();
        public string GetClSyncLastSuccessTime() => LastClSyncTime;
        public string GetUserLastLoggedOutTime() => LastLoggedOutTime;
        public string GetProperty(string name) => Properties.TryGetValue(name, out string value) ? value : null;
        public Uri GetNgsPolicyURL() => NgsPolicyURL;
        public string GetSecureBrowserPolicyUrl() => SecureBrowserPolicyURL;
        public string GetTokenServiceUrl() => TokenServiceURL;
        public bool IsLoggedOnToAuthService(string tokenServiceUrl) => LoggedOn;

        /// <summary>
        /// Sign-in is not rebuilt: the token is left as it is.
        /// </summary>
        public void GetDSAuthSecondaryToken(string url, ref string token, bool forceRefresh)
        {
            Tracer.Misc.Trace("Store " + ID + ": secondary token asked for " + url);
        }

        public void SetSaasContextInformation(string authDomain, string ngsPolicyUrl, string resourceId, string ssoUrl, string url)
        {
            Tracer.Misc.Trace($"Store {ID}: SaaS context for {resourceId}: {ssoUrl} -> {url}");
        }

        public void SendCancelOrErrorEventToStorefront(string transactionId, string cancelUrl, string reason, string reasonText)
        {
            Tracer.Misc.Trace($"Store {ID}: cancel event to {cancelUrl} for {transactionId}: {reason} ({reasonText})");
        }

        public void SendRecordLaunchUrlToServer(IResource resource, string transactionId)
        {
            Tracer.Misc.Trace($"Store {ID}: record launch of {resource.RID} for {transactionId}");
        }

        public string GetICAFile(string resourceId, string transactionId)
        {
            Resource resource = Resources.FirstOrDefault(r => r.RID == resourceId) ?? throw new CommsError(ErrorType.AppNotFound);
            if (resource.IcaError.HasValue)
            {
                throw new CommsError(resource.IcaError.Value, resource.ErrorId);
            }
            if (resource.IcaLines == null)
            {
                throw new CommsError(ErrorType.NotDownloaded);
            }
            return string.Join("\r\n", resource.IcaLines) + "\r\n";
        }
    }

    public class GlobalState : IGlobalState
    {
        public GlobalState(params Provider[] stores)
        {
            Stores = stores;
            Resources = stores.SelectMany(s => s.Resources).ToList();
        }

        public IEnumerable<IProvider> Stores { get; }
        public IEnumerable<IResource> Resources { get; }
        public PassthroughHelper PassthroughHelper { get; } = new PassthroughHelper();
    }
}
