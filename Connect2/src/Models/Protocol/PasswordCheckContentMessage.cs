using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Message for Password check
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PasswordCheckContentMessage : Message
    {
        /// <summary>
        /// Json.NET uses this on deserialization, and MsgType stays PasswordCheckContent because it is not
        /// in the JSON.
        /// </summary>
        [JsonConstructor]
        public PasswordCheckContentMessage()
            : base(MessageType.PasswordCheckContent)
        {
        }

        public PasswordCheckContentMessage(byte[] payload, PayloadState state)
            : base(MessageType.PasswordCheckContent)
        {
            Payload = payload;
            PayloadState = state;
        }

        /// <summary>
        /// Json.NET writes a byte[] as a Base64 string.
        /// </summary>
        [JsonProperty(PropertyName = "Payload")]
        public byte[] Payload { get; set; }

        [JsonProperty(PropertyName = "PayloadState")]
        public PayloadState PayloadState { get; set; }
    }
}
