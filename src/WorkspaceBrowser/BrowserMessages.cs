/*
 * Defines the JSON messages exchanged with the browser through the native messaging host, all
 * deriving from BrowserMessage so each carries a numeric messageId. WorkspaceBrowserManager first
 * deserializes incoming text as BrowserMessage to read that id, then deserializes it again as the
 * matching subclass; BrowserMessageHandler serializes SendNGSCookieMessage as its reply.
 */
using System.Linq;
using Newtonsoft.Json;

namespace EvriVan.WorkspaceBrowser
{
    /***************************************************************************
    Json message structure.
    Every other message that EvriVan.exe receive from chrome.exe is a sub
    class of BrowserMessage. To add more messages add more classes here.
    ***************************************************************************/

    public enum BrowserMessageId
    {
        /// <summary>
        /// Json.NET writes these as numbers here, so Launch is 1 and SendNGSCookie is 5 on the
        /// wire; text with no messageId reads as 0, which matches no member and is logged as
        /// unknown by the manager's switch.
        /// </summary>
        Launch = 1,
        Exit, 
        NetworkChange,
        GetNGSCookie,
        SendNGSCookie
    }

    public class BrowserMessage
    {
        /// <summary>
        /// Public so that WorkspaceBrowserManager can read the id of a message it received; the
        /// attribute names it "messageId" on the wire.
        /// </summary>
        [JsonProperty(PropertyName = "messageId")]
        public BrowserMessageId Id { get; set; }

        /// <summary>
        /// Every subclass passes its own id here, so a freshly built reply already carries the
        /// right messageId before serialization.
        /// </summary>
        public BrowserMessage(BrowserMessageId id)
        {
            Id = id;
        }
    }

    public class LaunchMessage : BrowserMessage
    {
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        [JsonProperty(PropertyName = "groupid")]
        public string Groupid { get; set; }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "authDomain")]
        public string AuthDomain { get; set; }

        [JsonProperty(PropertyName = "policyurl")]
        public string Policyurl { get; set; }

        [JsonProperty(PropertyName = "appName")]
        public string AppName { get; set; }

        [JsonProperty(PropertyName = "storeUrl")]
        public string StoreUrl { get; set; }

        [JsonProperty(PropertyName = "serviceRecordId")]
        public string ServiceRecordId { get; set; }

        [JsonProperty(PropertyName = "browserCacheEnabled")]
        public string BrowserCacheEnabled { get; set; }

        [JsonProperty(PropertyName = "NGSCookie")]
        public string NGSCookie { get; set; }

        [JsonProperty(PropertyName = "AppProtectionInstalled")]
        public string AppProtectionInstalled { get; set; }

        /// <summary>
        /// The parameterless constructor lets Json.NET create the subclass; it sets Id to Launch
        /// first, and a messageId present in the JSON then overwrites it.
        /// </summary>
        public LaunchMessage() : base(BrowserMessageId.Launch) { }
    }

    public class ExitMessage : BrowserMessage
    {
        [JsonProperty(PropertyName = "reason")]
        public string Reason { get; set; }

        public ExitMessage() : base(BrowserMessageId.Exit) { }
    }

    public class NetworkChangeMessage : BrowserMessage
    {
        public NetworkChangeMessage() : base(BrowserMessageId.NetworkChange) { }
    }

    public class GetNGSCookieMessage : BrowserMessage
    {
        [JsonProperty(PropertyName = "storeURL")]
        public string StoreURL { get; set; }

        public GetNGSCookieMessage() : base(BrowserMessageId.GetNGSCookie) { }
    }

    /// <summary>
    /// Sent back to the browser; NGSCookie holds an empty string when no store's ConfigURL matches
    /// the requested URL.
    /// </summary>
    public class SendNGSCookieMessage : BrowserMessage
    {
        [JsonProperty(PropertyName = "NGSCookie")]
        public string NGSCookie { get; set; }

        public SendNGSCookieMessage() : base(BrowserMessageId.SendNGSCookie) { }
    }
}
