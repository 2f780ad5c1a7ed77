/*
 * Base for JSON protocol messages. Under OptIn only "id" is written, so each subclass fixes
 * MsgType in its constructor.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Message in JSON
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Message
    {
        [JsonConstructor]
        protected Message()
        {
        }

        protected Message(MessageType msgType)
        {
            MsgType = msgType;
        }

        [JsonProperty(PropertyName = "id")]
        public string ID { get; set; }

        public MessageType MsgType { get; set; }
    }
}
