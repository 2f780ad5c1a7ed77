/*
 * JSON record of a device ID and name; opt-in serialization writes only these two properties.
 */
using Newtonsoft.Json;

namespace Connect2.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TrustDevice
    {
        [JsonProperty(PropertyName = "ID")]
        public string ID { get; set; }
        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }
    }
}
