using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    /// <summary>
    /// Video metadata; resolution is a free-form string.
    /// </summary>
    public class VideoItem : MediaItem
    {
        [JsonProperty(PropertyName = "album")]
        public string AlbumName { get; }

        [JsonProperty(PropertyName = "duration")]
        public long Duration { get;}

        [JsonProperty(PropertyName = "resolution")]
        public string Resolution { get; }
    }
}
