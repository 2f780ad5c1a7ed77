/*
 * Requests one page of entries at a path.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BrowseItemsMessage : BrowseMessage
    {
        public BrowseItemsMessage(BrowseType type, int index, int size, string path) : base(type, path, MessageType.BrowseItems)
        {
            Index = index;
            Size = size;
        }

        /// <summary>
        /// Index goes out as "offset" and Size as "length", so the JSON names differ from the
        /// property names.
        /// </summary>
        [JsonProperty("offset")]
        public int Index { get; }

        [JsonProperty("length")]
        public int Size { get; }
    }
}
