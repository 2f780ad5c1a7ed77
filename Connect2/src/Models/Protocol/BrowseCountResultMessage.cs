/*
 * Reply to a count request that echoes browse type and path and adds the entry count under
 * "count".
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BrowseCountResultMessage : BrowseMessage
    {
        public BrowseCountResultMessage(BrowseType type, int count, string path)
            : base(type, path, MessageType.BrowseCountResult)
        {
            Count = count;
        }

        [JsonProperty("count")]
        public int Count { get; }
    }
}
