namespace EvriVan.BrowserMessages {
    using Newtonsoft.Json;

    /// <summary>
    /// Numeric ids go over the wire as the "messageId" value, so existing numbers must not change.
    /// </summary>
    public enum BrowserMessageId {
        Launch = 1,
        Exit = 2,
    }

    public class BrowserMessage {
        /// <summary>
        /// The property is private, yet the attribute tells Json.NET to serialize it anyway.
        /// </summary>
        [JsonProperty(PropertyName = "messageId")]
        BrowserMessageId Id { get; set; }

        public BrowserMessage(BrowserMessageId id) {
            Id = id;
        }
    }

    public class LaunchMessage : BrowserMessage {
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

        /// <summary>
        /// Sent as a string, not a JSON boolean.
        /// </summary>
        [JsonProperty(PropertyName = "browserCacheEnabled")]
        public string BrowserCacheEnabled { get; set; }

        /// <summary>
        /// Unlike the other keys, this one starts with capitals, so the JSON name is case-sensitive
        /// here.
        /// </summary>
        [JsonProperty(PropertyName = "NGSCookie")]
        public string NGSCookie { get; set; }

        public LaunchMessage()
            : base(BrowserMessageId.Launch) {
        }
    }

    public class ExitMessage : BrowserMessage {
        [JsonProperty(PropertyName = "reason")]
        public string Reason { get; set; }

        /// <summary>
        /// Sets the id to Exit; Reason is sent as null unless it is assigned.
        /// </summary>
        public ExitMessage()
            : base(BrowserMessageId.Exit) {
        }
    }
}
