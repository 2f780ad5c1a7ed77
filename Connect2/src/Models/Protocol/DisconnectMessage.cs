/*
 * Disconnect message with no fields of its own; its constructor is internal.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class DisconnectMessage : Message
    {
        internal DisconnectMessage() : base(MessageType.Disconnect)
        {
        }
    }
}
