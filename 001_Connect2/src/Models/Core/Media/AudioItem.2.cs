using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    /// <summary>
    /// Duration is a whole number; the JSON keys are album, duration and artist.
    /// </summary>
    public class AudioItem:MediaItem
    {
        [JsonProperty("album")]
        public string AlbumName { get; }

        [JsonProperty("duration")]
        public long Duration { get; }

        [JsonProperty("artist")]
        public string Artist { get; }
    }
}
