using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    /// <summary>
    /// Size is carried as a string, not a number; every property is get-only.
    /// </summary>
    public class MediaItem
    {
        [JsonProperty("id")]
        public string ID { get; }

        [JsonProperty("fullpath")]
        public string FullPath { get; }

        [JsonProperty("size")]
        public string Size { get; }
        
        [JsonProperty("name")]
        public string Name { get; }
    }
}
