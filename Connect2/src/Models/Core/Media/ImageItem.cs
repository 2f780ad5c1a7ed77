/*
 * Image-specific metadata extending a media item, read from JSON keys album, height and width,
 * kept as strings.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    public class ImageItem : MediaItem
    {
        [JsonProperty(PropertyName = "album")]
        public string AlbumName { get; private set; }

        [JsonProperty(PropertyName = "height")]
        public string Height { get; private set; }

        [JsonProperty(PropertyName = "width")]
        public string Width { get; private set; }

    }
}
