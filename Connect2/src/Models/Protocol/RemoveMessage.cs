using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class RemoveMessage : Message
    {
        /// <summary>
        /// The full path is sent as given, under "path".
        /// </summary>
        public RemoveMessage(string fullpath) : base(MessageType.Remove)
        {
            Path = fullpath;
        }

        [JsonProperty("path")]
        public string Path { get; }
    }
}
