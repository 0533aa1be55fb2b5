using System;
using System.Linq;
using Lanrora.BaseClassLibrary;
using Lanrora.BrowserLauncher;
using Lanrora.Logger;
using Lanrora.Model;
using Newtonsoft.Json;
namespace EvriVan.WorkspaceBrowser
{
    /// <summary>
    /// Returns whether the message was sent, matching the result of
    /// WorkspaceBrowserManager.SendMesage.
    /// </summary>
    public delegate bool CookieDispatcher(string msg);

    /***********************************************************************
   Processes Requests for the web browser.
   ***********************************************************************/
    public interface IBrowserMessageHandler
    {
        /// <summary>
        ///  determines if it is possible to process a cookie request.
        /// </summary>
        bool Initialized { get; set; }

        /// <summary>
        ///  contains Receiver's global state. Used for calling the SDK, among other tasks.
        /// </summary>
        IGlobalState State { get; set; }

        /// <summary>
        /// delegate responsible for sending a message to the web browser.
        /// </summary>
        CookieDispatcher CookieDispatcher { get; set; }
        /// <summary>
        /// Called on the pipe reader task, not the UI thread; a long-running or throwing
        /// implementation stops or ends the read loop.
        /// </summary>
        void ProcessCookieRequest(GetNGSCookieMessage message);
    }

    /// <summary>
    /// Answers the browser's cookie requests with the NGS cookie of the store whose URL was asked.
    /// </summary>
    public class BrowserMessageHandler : IBrowserMessageHandler
    {
        public bool Initialized { get; set; }

        public IGlobalState State { get; set; }

        public CookieDispatcher CookieDispatcher { get; set; }

        public void ProcessCookieRequest(GetNGSCookieMessage message)
        {
            if (!Initialized)
            {
                Tracer.Launch.Error("ProcessCookieRequest. The handler is not initialized");
                return;
            }
            IProvider store = State.Stores.FirstOrDefault(s => String.Equals(s.ConfigURL, message.StoreURL, StringComparison.OrdinalIgnoreCase));
            var reply = new SendNGSCookieMessage
            {
                NGSCookie = store == null ? String.Empty
                    : CtxBrowserHelper.GetNGSCookieForOnPremStore(ConfigUtils.GetDefaultLogonPointBySrIdFromRegistry(store.ServiceRecordId), store)
            };
            bool sent = CookieDispatcher(JsonConvert.SerializeObject(reply));
            Tracer.Launch.Trace("NGS cookie for {0} sent: {1}", message.StoreURL, sent);
        }
    }
}
