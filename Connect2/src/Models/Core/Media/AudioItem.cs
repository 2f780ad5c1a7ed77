/*
 * Audio-specific metadata extending a media item, read from JSON with album, duration and artist
 * keys.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    public class AudioItem : MediaItem
    {
        [JsonProperty(PropertyName = "album")]
        public string AlbumName { get; private set; }

        [JsonProperty(PropertyName = "duration")]
        public long Duration { get; private set; }
        [JsonProperty(PropertyName = "artist")]
        public string Artist { get; private set; }

    }
}
