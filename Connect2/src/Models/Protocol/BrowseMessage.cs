/*
 * Abstract base for browse requests and replies; it fixes the message type and carries browse type
 * and path as "browsetype" and "path".
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    public abstract class BrowseMessage : Message
    {
        public BrowseMessage(BrowseType type, string path, MessageType messageType) : base(messageType)
        {
            Path = path;
            Type = type;
        }

        [JsonProperty("browsetype")]
        public BrowseType Type { get; }

        [JsonProperty("path")]
        public string Path { get; }
    }
}
