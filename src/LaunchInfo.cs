using BaseClassLibrary = Lanrora.BaseClassLibrary;
using BrowserLauncher = Lanrora.BrowserLauncher;
using DeliveryServicesClient = Lanrora.DeliveryServicesClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Windows;
using Components.LaunchError;
using Lanrora.BaseClassLibrary;
using Lanrora.BaseClassLibrary.GlobalAppSettingsReader;
using Lanrora.BaseClassLibrary.Net;
using Lanrora.BaseClassLibrary.SessionAnalyticsEvent;
using Lanrora.BaseClassLibrary.SessionLaunchEvent;
using Lanrora.BaseClassLibrary.Utility;
using Lanrora.BaseClassLibrary.Win32;
using Lanrora.BrowserLauncher;
using Lanrora.DeliveryServicesClient;
using Lanrora.DeliveryServicesClient.DeliveryServices;
using Lanrora.DeliveryServicesClient.DeliveryServices.Requests;
using Lanrora.DeliveryServicesClient.DeliveryServices.Responses;
using EvriVan;
using EvriVan.Contracts;
using EvriVan.Models;
using Lanrora.Logger;
using Lanrora.Model;
using Lanrora.Model.Authentication;
using Lanrora.ResourceProvider;
using Newtonsoft.Json;

namespace EvriVan
{
    /// <summary>
    /// Thin adapter for ILaunchErrorHandler. Every member forwards unchanged to the
    /// LaunchErrorHandler singleton or to static LaunchProgressUI methods, and keeps no state of
    /// its own.
    /// </summary>
    public class ErrorHandler : ILaunchErrorHandler
    {

        private static ErrorHandler _instance = null;
        /// <summary>
        /// Gets the instance of the <see cref="ErrorHandler"/>.
        /// </summary>
        public static ErrorHandler Instance
        {
            get
            {
                // Created on first access and reused after that.
                if (_instance == null)
                {
                    _instance = new ErrorHandler();
                }
                return _instance;
            }
        }

        public void ClearCommsErrorCodeForTheTransactionId(List<LaunchResult> launchresult, string transactionId)
        {
            LaunchErrorHandler.Instance.ClearCommsErrorCodeForTheTransactionId(launchresult, transactionId);
        }

        public LaunchResult CommsErrorToLaunchResult(bool isLaunchUICancelled, CommsError ce)
        {
            return LaunchErrorHandler.Instance.GetCommsErrorToLaunchResult(isLaunchUICancelled, ce);
        }

        public void DisplayLaunchError(List<LaunchResult> launchResults, string transactionId, IResource optResource, IProvider store, bool showToast = true)
        {
            LaunchErrorHandler.Instance.DisplayLaunchError(launchResults, transactionId, optResource, store, showToast);
        }
        public void ShouldEnableFixButton(string transactionId, string isEnabled)
        {
            LaunchProgressUI.ShouldEnableFixButton(transactionId, isEnabled);
        }

        public void SetErrorComponentNameAndErrorCodeForTheError(string transactionID, string errorComponentName, string errorCode)
        {
            LaunchProgressUI.SetErrorComponentNameAndErrorCodeForTheError(transactionID, errorComponentName, errorCode);
        }

        public void SetRemedyAndRecommendationForTheError(string transactionID, string recommendation, string remedy)
        {
            LaunchProgressUI.SetRemedyAndRecommendationForTheError(transactionID, recommendation, remedy);
        }

        public LaunchResult CCMErrorToLaunchResult(string transactionId, BaseClassLibrary.CustomException.CCMErrorException exception)
        {
            return LaunchErrorHandler.Instance.GetCCMExceptiontoLaunchResult(transactionId, exception);
        }

        public void ClearCCMErrorCodeForTheTransactionId(List<LaunchResult> launchresult, string transactionId)
        {
            LaunchErrorHandler.Instance.ClearCCMErrorCodeForTheTransactionId(launchresult, transactionId);
        }

        public void UpdateLaunchBox(uint launchBoxId, string message, uint progressCount, string messageDetails, bool isCancelled)
        {
            LaunchProgressUI.UpdateLaunchBox(launchBoxId, message, progressCount, messageDetails, isCancelled);
        }
    }
    /// <summary>
    /// This class provides common helper methods used during the launch.
    /// </summary>
    public class LaunchHelper
    {
        public  virtual bool ConnectToNamePipeServerAndShowDesktop(string serviceRecordId, string resourceName)
        {
            NamedPipeClientStream namedPipeClientStream = null;
            
            try
            {
                // Pipe name is the fixed prefix, the service record id and the resource name
                // joined by "/". For example, record "SR1" and resource "Desktop1" give
                // "<prefix>/SR1/Desktop1". A change on either side must keep this exact format.
                string pipeName = string.Concat(QuickDesktopLaunchPipeName, "/", serviceRecordId, "/", resourceName);
                // CurrentUserOnly only accepts a server running as the same user. Identification
                // lets the server learn who the client is but not act as it.
                namedPipeClientStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly, System.Security.Principal.TokenImpersonationLevel.Identification, HandleInheritability.None);
                // Waits at most 100 ms. If no server is listening, this throws TimeoutException,
                // which the catch turns into false.
                namedPipeClientStream.Connect(100);
                // Nothing is written to the pipe. A true result only means a server accepted the
                // connection, and the stream is disposed straight after in the finally block.
                return namedPipeClientStream.IsConnected;
            }
            catch (Exception ex)
            {
                Tracer.Launch.Trace($"Exception in connecting to the named pipe - {ex}");
                return false;
            }
            finally
            {
                // Runs on success and on failure. The stream is null only if building the name or
                // the stream threw.
                namedPipeClientStream?.Dispose();
            }
        }

        public const string QuickDesktopLaunchPipeName = "QuickDesktopLaunch-28f001fa-bd64-48cf-a570-ffb9e439d714";
        
        public virtual bool CheckSchemaForUri(string url)
        {
            if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri))
            {
                if (uri.Scheme == "http" || uri.Scheme == "https")
                {
                    return true;
                }

            }
            Tracer.Launch.Trace(TraceKind.Debug, "URL is not http or https");
            return false;
        }

        public virtual LaunchResult CheckForMissingSoftware()
        {
            // Either condition counts as missing software: launching turned off in config, or no
            // client executable at the configured path.
            if (Config.ICALaunchMethod == ICALaunchMethod.Off || !File.Exists(Config.CitrixICAPath))
            {
                Tracer.Launch.CallCompletedWithError("ICAClient not avaiable");
                return LaunchResult.MissingSoftware;
            }
            
            return LaunchResult.Success;
        }
        /// <summary>
        /// Checks whether the current application is already launched 
        /// </summary>
        /// <param name="displayName"> A display name used in the title of the launched application </param>
        /// <returns>
        /// true if the application is already launched. Otherwise, false
        /// </returns>
        public virtual bool IsDesktopAlreadyLaunched(string displayName)
        {
            // A null class name matches a window of any class. The title must be the whole string,
            // for example "Win10 - " followed by the configured viewer window name.
            IntPtr windowHandle = NativeMethods.FindWindow(null, displayName + " - " + Config.DesktopViewerWindowName);
            return (windowHandle != IntPtr.Zero);
        }
    }
    /// <summary>
    /// Base class used by the launchers to perform the launch depending on the resource type.
    /// </summary>
    public abstract class LaunchInfo
    {
        /// <summary>
        /// Called by the launch flow to provide the necessary information to start a launch.
        /// </summary>
        /// <param name="store"> The store implementation </param>
        /// <param name="state"> The <see cref="IGlobalState"/> </param>
        /// <param name="launchContext"> The <see cref="LaunchContext"/> containing the parameters needed to perform the launch. </param>
        /// <param name="optResource"> The <see cref="IResource"/> being launched within the <see cref="IProvider"/>. </param>
        /// <param name="launchProgressUI"> An instance of type <see cref="LaunchProgressUI"/> to update the UI if a prompt is necessary. </param>
        /// <param name="launchId"> An id used to identify the ongoing launch.</param>
        /// <param name="launchHelper"> An instance of the <see cref="LaunchHelper"/> for validations. </param>
        /// <param name="clInfo"> The <see cref="ICLInfo"/> having client launch related details.</param>
        /// <param name="iconPath"> The icon path needed to show in the icon in the progress UI. </param>
        /// <param name="storeBrowseCmd"> A string containing the AppName and option provided by WebWrapper for launch.</param>
        /// <returns> 
        /// An instance of <see cref="LaunchResult"/> determining whether the launch was successful or not.
        /// Success indicator for the CCM.
        /// </returns>
        internal abstract LaunchResult DoLaunch(IProvider store, IGlobalState state, LaunchContext launchContext, IResource optResource, LaunchProgressUI launchProgressUI, uint launchId, LaunchHelper launchHelper, ICLInfo clInfo = null, String iconPath = null, string storeBrowseCmd = "");

        // Launch Info is got updated with ReconnectInfo to use that in the launch flow
        internal virtual LaunchResult DoLaunch(IProvider store, IGlobalState state, ILaunchMode mode, LaunchContext launchContext, Program.ReconnectAction icaReconnectAction, Action<IProvider> postCLExpired,
            IResource optResource, LaunchProgressUI launchProgressUI, uint launchId, LaunchHelper launchHelper, ICLInfo clInfo = null, String iconPath = null, string storeBrowseCmd = "", bool LaunchICAOnly = false, Action ResumeICALaunch = null)
        {
            // calling the same fucntion for external sites whose reconnect we don't need.
            return DoLaunch(store, state, launchContext, optResource, launchProgressUI, launchId, launchHelper, clInfo, iconPath, storeBrowseCmd);
        }
    }
    /// <summary>
    /// This class is used for performing the launch of ICA resources.
    /// </summary>
    public class IcaLaunchInfo : LaunchInfo
    {
        /// <summary>
        /// Gets or sets a string containing the ID of the ICA resource to be launched.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Gets or sets a flag that indicates whether it is a PreLaunch.
        /// </summary>
        public bool IsPreLaunch { get; set; }
        /// <summary>
        /// Gets or sets a string containing the DisplayName of the ICA resource to be launched.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Gets or sets a string containing the Id of the ICA resource to be launched.
        /// </summary>
        public string ResourceKey { get; set; }

        public string LaunchMode { get; set; }

        /// <summary>
        /// Called by the launch flow to provide the necessary information to start a launch.
        /// </summary>
        /// <param name="store"> The store implementation </param>
        /// <param name="state"> The <see cref="IGlobalState"/> </param>
        /// <param name="launchContext"> The <see cref="LaunchContext"/> containing the parameters needed to perform the launch. </param>
        /// <param name="optResource"> The <see cref="IResource"/> being launched within the <see cref="IProvider"/>. </param>
        /// <param name="launchProgressUI"> An instance of type <see cref="LaunchProgressUI"/> to update the UI if a prompt is necessary. </param>
        /// <param name="launchId"> An id used to identify the ongoing launch.</param>
        /// <param name="launchHelper"> An instance of the <see cref="LaunchHelper"/> for validations. </param>
        /// <param name="clInfo"> The <see cref="ICLInfo"/> having client launch related details.</param>
        /// <param name="iconPath"> The icon path needed to show in the icon in the progress UI. </param>
        /// <param name="storeBrowseCmd"> A string containing the AppName and option provided by WebWrapper for launch.</param>
        /// <returns> 
        /// An instance of <see cref="LaunchResult"/> determining whether the launch was successful or not.
        /// Success indicator for the CCM.
        /// </returns>
        internal override LaunchResult DoLaunch(IProvider store, IGlobalState state, LaunchContext launchContext, IResource optResource, LaunchProgressUI launchProgressUI, uint launchId, LaunchHelper launchHelper , ICLInfo clInfo = null, String iconPath = null, string storeBrowseCmd = "")
        {
            // A null store ends the launch here, before a launch mode is created.
            if (store == null)
            { 
                return LaunchResult.ResourceNotFound;
            }
            // Starts a fresh launch mode with no reconnect action and a no-op post-expiry
            // callback, so nothing runs when that callback is invoked.
            return DoLaunch(store, state, Program.NewLaunchMode(launchHelper), launchContext, null, s => { }, optResource, launchProgressUI, launchId, launchHelper, clInfo, iconPath, storeBrowseCmd);
        }

        // Launch Info is got updated with ReconnectInfo to use that in the launch flow
        internal override LaunchResult DoLaunch(IProvider store, IGlobalState state, ILaunchMode mode, LaunchContext launchContext, Program.ReconnectAction icaReconnectAction, Action<IProvider> postCLExpired,
            IResource optResource, LaunchProgressUI launchProgressUI, uint launchId, LaunchHelper launchHelper, ICLInfo clInfo = null, String iconPath = null, string storeBrowseCmd = "",
            bool LaunchICAOnly = false, Action ResumeICALaunch = null)
        {
            LaunchArgs launchArgs = new LaunchArgs(store, state, this.Id, icaReconnectAction, optResource, this.IsPreLaunch, launchProgressUI, launchId, launchContext, iconPath);
            if (store == null)
            {
                return LaunchResult.ResourceNotFound;
            }
            // The launch mode, post-expiry callback, ICA-only flag and resume callback go through
            // to ICARunner, unlike the base overload, which drops them.
            return ICARunner.Launch(launchArgs, mode, postCLExpired, clInfo, Analytics.CtxAnalytics.GetAnalytics(), launchHelper, storeBrowseCmd, LaunchICAOnly, ResumeICALaunch);
        }
    }

    /// <summary>
    /// This class is used for performing the launch of Content/WebApps resources.
    /// </summary>
    public class ContentLaunchInfo : LaunchInfo
    {
        /// <summary>
        /// Gets or sets a string containing the Content URL of the resource to be launched.
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// Gets or sets a string containing the Content SSO URL of the resource to be launched.
        /// </summary>
        public string SSOUrl { get; set; }

        /// <summary>
        /// Starts empty rather than null, so the browser launch gets "" when SSO does not run or
        /// yields no cookie.
        /// </summary>
        public string NgsCookie { get; set; } = string.Empty;

        /// <summary>
        /// Called by the launch flow to provide the necessary information to start a launch.
        /// </summary>
        /// <param name="store"> The store implementation </param>
        /// <param name="state"> The <see cref="IGlobalState"/> </param>
        /// <param name="launchContext"> The <see cref="LaunchContext"/> containing the parameters needed to perform the launch. </param>
        /// <param name="optResource"> The <see cref="IResource"/> being launched within the <see cref="IProvider"/>. </param>
        /// <param name="launchProgressUI"> An instance of type <see cref="LaunchProgressUI"/> to update the UI if a prompt is necessary. </param>
        /// <param name="launchId"> An id used to identify the ongoing launch.</param>
        /// <param name="launchHelper"> An instance of the <see cref="LaunchHelper"/> for validations. </param>
        /// <param name="clInfo"> The <see cref="ICLInfo"/> having client launch related details.</param>
        /// <param name="iconPath"> The icon path needed to show in the icon in the progress UI. </param>
        /// <param name="storeBrowseCmd"> A string containing the AppName and option provided by WebWrapper for launch.</param>
        /// <returns> 
        /// An instance of <see cref="LaunchResult"/> determining whether the launch was successful or not.
        /// Success indicator for the CCM.
        /// </returns>
        internal override LaunchResult DoLaunch(IProvider store, IGlobalState state, LaunchContext launchContext, IResource optResource, LaunchProgressUI launchProgressUI, uint launchId, LaunchHelper launchHelper, ICLInfo clInfo = null, String iconPath = null, string storeBrowseCmd = "")
        {
            // Starts as the published URL. After a successful SSO call it is replaced by the
            // response body, and every later branch tests that replaced value, not this.Url.
            string url = this.Url;
            IEnumerable<string> headers = null;
            string authDomainValue = "";
            DSWebRequest ssoRequest;
            IAuthenticatingDeliveryWebService authenticatingService = null;
            string transportToken = string.Empty;
            var strResourceID = ConfigUtils.GetInternalResourceId(optResource.RID);
            Tracer.Launch.AOLogUserActivityInfo(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Launch flow started");
            //If SSO url has been provided do the necessary changes for SSO
            if (!String.IsNullOrEmpty(this.SSOUrl))
            {
                Tracer.Launch.Trace(TraceKind.Debug, "Content SSO URL provided: " + this.SSOUrl);
                try
                {
                    authDomainValue = store?.GetProperty(Config.propertyAuthDomain);
                    ssoRequest = new DSWebRequest(new Uri(this.SSOUrl));
                    ssoRequest.Method = HttpMethod.POST;
                    ssoRequest.Content = url; // Provide the URL that needs SSO                  
                    DSWebResponse response;

                    // The capability header lists every browser feature only when the workspace
                    // browser is enabled. Otherwise it advertises just the launch capability.
                    if (BrowserLauncher.CtxBrowserHelper.WorkspaceBrowserEnabled())
                    {
                        string[] headerValues = new string[]
                        {
                        "clipboard_v1",
                        "printing_v1",
                        "toolbar_v1",
                        "download_v1",
                        "watermark_v1",
                        "proxytraffic_v1",
                        "keylogging_v1",
                        "screencapture_v1",
                        "upload_v1",
                        "webfiltering_v1",
                        //Site Permissions
                        "audio_capture_allowed_urls_v1",
                        "video_capture_allowed_urls_v1",
                        "insecure_content_allowed_for_urls_v1",
                        "notifications_blocked_for_urls_v1",
                        "popups_allowed_for_urls_v1",
                        // browser features
                        "printing_v2", 
                        "copy_v1", 
                        "paste_v1", 
                        "pii_control_v1",
                        "download_v2",
                        "upload_v2",
                        "citrixweb_launch_v1"
                        };
                        ssoRequest.Headers.Add("X-Citrix-CWA-Caps", string.Join(",", headerValues));
                    }
                    else
                    {
                        ssoRequest.Headers.Add("X-Citrix-CWA-Caps", "citrixweb_launch_v1");
                    }

                    //setting context information needed to be used during recordLaunch.
                    store.SetSaasContextInformation(authDomainValue, store.GetNgsPolicyURL().ToString(), launchContext.ObrotroId, SSOUrl, url);

                    IAuthManagerConnection amConnection;
                    BasicDeliveryWebService basicDeliveryWebService;

                    // Cloud accounts with the lite auth path identify the user by OID. Every other
                    // store uses the SID and an auth manager connection.
                    if (Config.AuthmanLiteSupported && (store?.IsCloudAccount() == true))
                    {
                        // The header value is base64 of a small JSON object, built by
                        // GetPrelaunchHeaderValueForDirector.
                        ssoRequest.Headers.Add("X-Citrix-Session-Details", GetPrelaunchHeaderValueForDirector(store.GetUserInfo(false).UserOid));
                        authenticatingService = new AuthenticatingAMLDeliveryWebService(new BasicAMLDeliveryWebService());
                    }
                    else
                    {
                        ssoRequest.Headers.Add("X-Citrix-Session-Details", GetPrelaunchHeaderValueForDirector(store.GetUserInfo(returnLogin: false).UserSID));
                        amConnection = AuthManager.CreateConnection();
                        basicDeliveryWebService = new BasicAuthManDeliveryWebService();
                        authenticatingService = new AuthenticatingAuthManDeliveryWebService(amConnection, basicDeliveryWebService);
                    }
                    ssoRequest.Headers.Add("Citrix-TransactionId", launchContext.TransactionId);
                    // ReferenceUri is only set when the store has a config URL. An empty one is
                    // left unset.
                    if (!String.IsNullOrEmpty(store.ConfigURL))
                    {
                        ssoRequest.ReferenceUri = new Uri(store.ConfigURL);
                    }
                    // transportToken is filled by this call and later passed to the browser
                    // launch.
                    response = authenticatingService.SendAndReceiveWithToken(ssoRequest, true, ref transportToken);
                    if (response.Status == HttpStatusCode.OK)
                    {
                        string contentType = response.ContentType.ToString();
                        headers = response.GetAllHeaders();
                        // The cookie source depends on the account type. Cloud stores take it from
                        // the response headers. On-premises stores look it up through the default
                        // logon point held in the registry for this service record.
                        if (store.IsCloudAccount() == true)
                        {
                            this.NgsCookie = CookieHandler.ExtractNgsCookie(headers);
                        }
                        else
                        {
                            string logonPoint = ConfigUtils.GetDefaultLogonPointBySrIdFromRegistry(store.ServiceRecordId);
                            this.NgsCookie = CtxBrowserHelper.GetNGSCookieForOnPremStore(logonPoint, store);
                        }
                        Tracer.Launch.Trace(TraceKind.Verbose, "All headers :  {0}", headers);
                        // The body is decoded with the charset from the Content-Type header,
                        // falling back to UTF-8.
                        System.Text.Encoding encoding = GetEncodingFromContentType(contentType);
                        url = new StreamReader(new MemoryStream(response.Content), encoding).ReadToEnd();
                        Tracer.Launch.Trace(TraceKind.Debug, "Content SSO replacement url is: " + url);
                    }
                    else 
                    {
                        // Checked in this order: cancellation, then domain change, then invalid
                        // server response. Anything else stays ContentSSOFailed. A cancelled
                        // request is reported as InsufficientSecureBrowserRights.
                        LaunchResult launchResult = LaunchResult.ContentSSOFailed;
                        if (response.WasCancelled)
                        {
                            Tracer.Launch.Trace(TraceKind.Info, "Launch cancelled " + response.Status.ToString());
                            Tracer.Launch.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Launch cancelled by user");
                            launchResult = LaunchResult.InsufficientSecureBrowserRights;
                        }
                        else if (response.AuthDomainChangedError)
                        {
                            Tracer.Launch.Trace(TraceKind.Info, "Authentication error occurred while connecting to store" + response.Status.ToString());
                            Tracer.Launch.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Launch failed due to authentication error");
                            launchResult = LaunchResult.DomainChanged;
                        }
                        else if (response.Exception != null && (response.Exception.HResult & 0xFFFF) == 500
                            || response.Status == (HttpStatusCode)12152)
                        {
                            Tracer.Launch.Trace(TraceKind.Info, "WinHTTP invalid server response error occurred while connecting to store " + response.Status.ToString());
                            Tracer.Launch.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Launch failed due to WinHTTP invalid server response (12152)");
                            launchResult = LaunchResult.WinhttpInvalidServerResponse;
                        }
                        else
                        {
                            Tracer.Launch.Trace(TraceKind.Info, "Content SSO failed server returned " + response.Status.ToString());
                            Tracer.Launch.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Launch failed due to server error");
                        }
                        // Every failure path sends exactly one analytics event before returning.
                        SendCASEvent(store, launchResult, launchContext.TransactionId, optResource.FriendlyName, "Failure");
                        return launchResult;
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Launch.Error(ex, "Content SSO failed, abort");
                    Tracer.Launch.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Launch failed due to generic error "+ex.Message);
                    SendCASEvent(store, LaunchResult.ContentSSOFailed, launchContext.TransactionId, optResource.FriendlyName, "Failure");
                    return LaunchResult.ContentSSOFailed;
                }

            }
            else if (launchHelper.CheckSchemaForUri(this.Url) && store.GetSecureBrowserPolicyUrl() != null)
            {
                if (store?.IsCloudAccount().HasValue == true && store?.IsCloudAccount().Value == false)
                {
                    store.GetDSAuthSecondaryToken(store.GetSecureBrowserPolicyUrl(), ref transportToken, true);
                }
            }
            if (launchHelper.CheckSchemaForUri(url))
            {
                Tracer.Launch.Trace(TraceKind.Debug, "URL is http or https.");
                // if publish safe content is active, we load the URL in a Browser.
                if (Config.PublishSafeContent)
                {
                    Tracer.Launch.Trace(TraceKind.Debug, "PublishSafeContent is set.");
                    Tracer.Launch.AOLogUserActivityInfo(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Launch Publish Safe Content flow started");
                    var launchStatus = BrowserLauncher.CtxBrowserHelper.LaunchWithBrowser(store, state, launchContext.ObrotroId,
                                                optResource, url, headers, authDomainValue, this.NgsCookie, launchContext.TransactionId, transportToken);
                    // Only LaunchStatus.Failure counts as failure. Every other status, including
                    // HtmlFileSuccess, is treated as success.
                    LaunchResult launchResult = launchStatus == BrowserLauncher.LaunchStatus.Failure ? LaunchResult.BrowserFailed : LaunchResult.Success;
                    if (launchResult != LaunchResult.Success)
                    {
                        SendCASEvent(store, launchResult, launchContext.TransactionId, optResource.FriendlyName, "Failure");
                        return launchResult;
                    }
                    // Record-launch is only sent when the store is a
                    // DeliveryServicesClient.Provider. Other stores skip it silently.
                    if (store is DeliveryServicesClient.Provider provider)
                    {
                        provider.SendRecordLaunchUrlToServer(optResource, launchContext.TransactionId);
                    }
                    if (Config.IsLaunchCEBFromWSUIEnabled)
                    {
                        try
                        {
                            // The extra browser resource is only recorded when the browser
                            // actually opened the URL or an HTML file.
                            if (launchStatus == BrowserLauncher.LaunchStatus.Success
                                || launchStatus == BrowserLauncher.LaunchStatus.HtmlFileSuccess)
                            {
                                if (optResource.CitrixBrowserResourceID != null)
                                {
                                    // Get Citrix Browser Resource
                                    IResource resource = state.Resources.FirstOrDefault(r => r.RID.Contains(optResource.CitrixBrowserResourceID));
                                    if (resource != null)
                                    {
                                        if (store is DeliveryServicesClient.Provider browserResourceProvider)
                                        {
                                            browserResourceProvider.SendRecordLaunchUrlToServer(resource, launchContext.TransactionId);
                                        }
                                    }
                                    else
                                    {
                                        Tracer.Launch.Trace("No CEB resource found to record launch");
                                        Tracer.Launch.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " No Browser resource found in recents to launch");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            SendCASEvent(store, LaunchResult.BrowserFailed, launchContext.TransactionId, optResource.FriendlyName, "Failure");
                            Tracer.Launch.Error(ex, "Recordlaunch failed, abort with transactionid : {0}", launchContext.TransactionId);
                            Tracer.Launch.AOLogUserActivityError($"{Config.SupportabilityPrefix}{Config.SupportabilityWebApps} Recents Launch failed for transactionid:{launchContext.TransactionId} with error {ex.Message}");
                        }
                    }
                }
                else
                {
                    // Browser launch is not requested and therefore do not launch content
                    Tracer.Launch.Trace(TraceKind.Debug, "PublishSafeContent is not set.");
                    // the Launch Result is Failure
                    Tracer.Launch.AOLogUserActivityWarning(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Cannot launch content as Allow/Prevent users to publish safe content policy is disabled");
                    SendCASEvent(store, LaunchResult.InsufficientSecureBrowserRights, launchContext.TransactionId, optResource.FriendlyName, "Failure");
                    MessageBox.Show("Unable to open the requested content. Please contact your administrator.", BrandingHelper.BrandingHelper.BrandName, MessageBoxButton.OK, MessageBoxImage.Information);
                    return LaunchResult.InsufficientSecureBrowserRights;
                }
            }
            else if (Lanrora.BrowserLauncher.CtxBrowserHelper.ValidateUriScheme(url, "citrixweb"))
            {
                Tracer.Launch.Trace(TraceKind.Debug, "URL is citrixweb scheme.");
                Lanrora.BrowserLauncher.CtxBrowserHelper.LaunchHybridAppWithChromeEnterprise(url);
            }
            else
            {
                Tracer.Launch.Trace(TraceKind.Debug, "URL is not http or https.");
                // if publish unsafe content is active, we start a new process with the URL.
                if (Config.PublishUnsafeContent)
                {
                    Tracer.Launch.Trace(TraceKind.Debug, "PublishUnSafeContent is set. New process is started with URL.");
                    Tracer.Launch.AOLogUserActivityInfo(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Launching unsafe content");
                    // UseShellExecute = true lets the shell open the string with whatever handler
                    // is registered for its scheme or file type. Without it, Process.Start would
                    // try to run the string as an executable.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                else
                {
                    // no process is launched
                    Tracer.Launch.Trace(TraceKind.Debug, "PublishUnSafeContent is not set.");
                    Tracer.Launch.AOLogUserActivityWarning(Config.SupportabilityPrefix + Config.SupportabilityWebApps + " Cannot launch content as Allow/Prevent users to publish unsafe content policy is disabled");
                    SendCASEvent(store, LaunchResult.InsufficientSecureBrowserRights, launchContext.TransactionId, optResource.FriendlyName, "Failure");
                    MessageBox.Show("Unable to open the requested content. Please contact your administrator.", BrandingHelper.BrandingHelper.BrandName, MessageBoxButton.OK, MessageBoxImage.Information);
                    return LaunchResult.InsufficientSecureBrowserRights;
                }
                
            }
            SendCASEvent(store, LaunchResult.Success, launchContext.TransactionId, optResource.FriendlyName, "Success");
            return LaunchResult.Success;           
        }

        /// <summary>
        /// Maps a launch result to an analytics event code. Results not listed map to
        /// UnrecognizedEvent and send nothing.
        /// </summary>
        private void SendCASEvent(IProvider store, LaunchResult launchResult, String transactionId, String saasAppName, String statusString)
        {
            Analytics.CtxAnalytics analytics = Analytics.CtxAnalytics.GetAnalytics();
            // Upload is only allowed when the store has an analytics URL. The service is built
            // either way, and the flag decides.
            var shouldUploadAnalyticEvent = store.GetAnalyticsStoreURL() != null;
            AnalyticsEventService analyticsEventService = new AnalyticsEventService(analytics, store.ConfigURL, store.ServiceRecordId, store.UserName, shouldUploadAnalyticEvent);
            CASEventCode casEventCode;
            switch (launchResult)
            {
                case LaunchResult.Success:
                    casEventCode = CASEventCode.SaaSLaunchSuccess;
                    break;
                case LaunchResult.BrowserFailed:
                case LaunchResult.ContentSSOFailed:
                case LaunchResult.ContentLaunchError:
                case LaunchResult.WinhttpInvalidServerResponse:
                    casEventCode = CASEventCode.SaaSLaunchFailure;
                    break;
                case LaunchResult.InsufficientSecureBrowserRights:
                case LaunchResult.DomainChanged:
                case LaunchResult.UrlEncodingFailed:
                    casEventCode = CASEventCode.SaaSLaunchAppSpecificFailure;
                    break;
                default:
                    casEventCode = CASEventCode.UnrecognizedEvent;
                    break;
            }
            if (casEventCode != CASEventCode.UnrecognizedEvent)
            {
                analyticsEventService.SendAnalyticsEvent(casEventCode, store.UserName, transactionId, saasAppName, statusString);
            }
        }


        /// <summary>
        /// Builds base64 of UTF-8 JSON holding userId, deviceId, deviceName and deviceIp. For
        /// example, {"userId":"u1","deviceId":"","deviceName":"","deviceIp":""} is encoded as a
        /// single base64 string.
        /// </summary>
        private string GetPrelaunchHeaderValueForDirector(string userID)
        {
            Dictionary<string, string> payloadList = new Dictionary<string, string>();
            string deviceId = "", deviceIp = "", deviceName = "";
            // Values are fetched in order. A failure keeps the ones already read and leaves the
            // rest as empty strings, so the header is still sent.
            try
            {
                deviceId = BrowserLauncher.CtxBrowserHelper.GetDeviceId();
                deviceIp = HostIPAddr.GetClientIPAddress();
                deviceName = System.Net.Dns.GetHostName();
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error(ex, "Exception occured while fetching prelaunch header for director");
            }
            // A null userID is serialized as JSON null, not left out.
            payloadList.Add("userId", userID);
            payloadList.Add("deviceId", deviceId);
            payloadList.Add("deviceName", deviceName);
            payloadList.Add("deviceIp", deviceIp);

            string jsonObj = JsonConvert.SerializeObject(payloadList);
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(jsonObj));
        }

        private static string GetAuthDomainValue(string url)
        {
            string searchString = "prelaunch?AD=";
            string result = string.Empty;

            int index = url.IndexOf(searchString, StringComparison.OrdinalIgnoreCase);
            if (index != -1)
            {
                result = url.Substring(index + searchString.Length);
            }

            return result;
        }

        private static System.Text.Encoding GetEncodingFromContentType(string contentType)
        {
            var encoding = System.Text.Encoding.UTF8;
            // The first charset parameter wins. "text/html; charset=ISO-8859-1" gives Latin-1, and
            // no charset keeps UTF-8.
            foreach (var parameter in contentType.Split(';'))
            {
                var keyValue = parameter.Split('=');
                // A parameter with more than one '=' is skipped, because splitting it gives more
                // than two parts.
                if (keyValue.Length == 2 && keyValue[0].Trim().ToLowerInvariant() == "charset")
                {
                    // GetEncoding throws ArgumentException for a name it does not know. This
                    // method does not catch it.
                    encoding = System.Text.Encoding.GetEncoding(keyValue[1].Trim());
                    break;
                }
            }
            return encoding;
        }
    }
}
