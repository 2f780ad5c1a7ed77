using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class RejectMessage : Message
    {
        /// <summary>
        /// Carries only its message type, and its constructor is internal to this assembly.
        /// </summary>
        internal RejectMessage() : base(MessageType.Reject)
        {
        }
    }
}
