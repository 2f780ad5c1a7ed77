using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    /// <summary>
    /// Resolution is free text, while Duration is a whole number.
    /// </summary>
    public class VideoItem : MediaItem
    {
        [JsonProperty("album")]
        public string AlbumName { get; }

        [JsonProperty("duration")]
        public long Duration { get; }

        [JsonProperty("resolution")]
        public string Resolution { get; }
    }
}
