using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    /// <summary>
    /// Height and Width are carried as strings, not as numbers.
    /// </summary>
    public class ImageItem : MediaItem
    {
        [JsonProperty("album")]
        public string AlbumName { get; }

        [JsonProperty("height")]
        public string Height { get; }

        [JsonProperty("width")]
        public string Width { get; }
    }
}
