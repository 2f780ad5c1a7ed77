/*
 * Video metadata read from JSON through the lower-case keys below, added to the shared fields of
 * MediaItem.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Core.Media
{
    /// <summary>
    /// Video metadata; resolution is a free-form string.
    /// </summary>
    public class VideoItem : MediaItem
    {
        [JsonProperty(PropertyName = "album")]
        public string AlbumName { get; private set; }

        /// <summary>
        /// Unlike Size in MediaItem, duration is read as a number.
        /// </summary>
        [JsonProperty(PropertyName = "duration")]
        public long Duration { get; private set; }

        [JsonProperty(PropertyName = "resolution")]
        public string Resolution { get; private set; }
    }
}
