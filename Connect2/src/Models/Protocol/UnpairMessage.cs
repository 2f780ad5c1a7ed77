/*
 * Unpair message with no fields of its own and a public constructor.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class UnpairMessage : Message
    {
        public UnpairMessage() : base(MessageType.Unpair)
        {
        }
    }

}
