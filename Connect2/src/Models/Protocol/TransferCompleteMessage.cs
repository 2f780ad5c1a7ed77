/*
 * Reports one finished transfer item: ID holds the context id, and ItemId, sent as "itemId", names
 * the item.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class TransferCompleteMessage : Message
    {
        [JsonProperty(PropertyName = "itemId")]
        public string ItemId;
        public TransferCompleteMessage(string itemId,string id): base(MessageType.TransferComplete)
        {
            ID = id;
            ItemId = itemId;
        }
    }
}
