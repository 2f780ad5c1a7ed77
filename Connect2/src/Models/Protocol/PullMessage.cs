using System.Collections.Generic;
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PullMessage : Message
    {
        /// <summary>
        /// idOrPaths goes out as "ids", Type as "type" and the thumbnail flag as "thumbnail".
        /// </summary>
        public PullMessage(string id, BrowseType type, List<string> idOrPaths, bool thumbnail = false) : base(MessageType.Pull)
        {
            ID = id;
            Type = type;
            Ids = idOrPaths;
            Thumbnail = thumbnail;
        }

        [JsonProperty("thumbnail")]
        public bool Thumbnail { get; }

        [JsonProperty("type")]
        public BrowseType Type { get; }

        [JsonProperty("ids")]
        public List<string> Ids { get; }
    }
}
