using Lanrora.Logger;
using Lanrora.Model;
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
}
