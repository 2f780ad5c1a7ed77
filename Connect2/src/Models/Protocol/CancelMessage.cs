/*
 * Cancel message with no fields of its own.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class CancelMessage : Message
    {
        public CancelMessage() : base(MessageType.Cancel)
        {
        }
    }
}
