/*
 * Accept-type message; with opt-in serialization its one own JSON field is the runToken string.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class AcceptMessage : Message
    {
        internal AcceptMessage() : base(MessageType.Accept)
        {
        }

        [JsonProperty("runToken")]
        public string RunToken { get; set; }
    }
}
