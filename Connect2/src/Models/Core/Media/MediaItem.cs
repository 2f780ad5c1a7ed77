/*
 * Common metadata for a media entry deserialized from JSON; Json.NET fills the private setters
 * because each property carries JsonProperty, which also maps the lowercase keys.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    public class MediaItem
    {
        [JsonProperty(PropertyName = "id")]
        public string ID { get; private set; }
        [JsonProperty(PropertyName = "fullpath")]
        public string FullPath { get; private set; }
        [JsonProperty(PropertyName = "size")]
        public string Size { get; private set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; private set; }
    }
}
