using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    /// <summary>
    /// Audio metadata; the unit of duration is not fixed here.
    /// </summary>
    public class AudioItem : MediaItem
    {
        [JsonProperty(PropertyName = "album")]
        public string AlbumName { get; }

        [JsonProperty(PropertyName = "duration")]
        public long Duration { get;}
        [JsonProperty(PropertyName = "artist")]
        public string Artist { get; }

    }
}
