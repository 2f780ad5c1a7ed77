using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PhoneInfoMessage : Message
    {
        /// <summary>
        /// Parameterless so Json.NET can build it; both sizes are set afterwards through their
        /// setters.
        /// </summary>
        [JsonConstructor]
        public PhoneInfoMessage() : base(MessageType.PhoneInfo)
        {
        }

        [JsonProperty("totalSize")]
        public long TotalSize { get; set; }

        [JsonProperty("availableSize")]
        public long AvailableSize { get; set; }
    }
}
