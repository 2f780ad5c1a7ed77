/*
 * Maps one auto-sync setting to and from JSON as an ID plus kind and action values, and counts it
 * as valid only when neither kind nor action is None.
 */
using Connect2.Models.Core;
using Newtonsoft.Json;
using System;

namespace Connect2.Models
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AutoSyncProperty
    {
        [JsonProperty(PropertyName = "ID")]
        public string ID { get; set; }

        [JsonProperty(PropertyName = "kinds")]
        public AutoSyncKindType Kinds { get; set; }

        [JsonProperty(PropertyName = "action")]
        public AutoSyncActionType Action { get; set; }

        /// <summary>
        /// Opt-in serialization leaves this out of the JSON because it has no JsonProperty
        /// attribute.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return this.Kinds != AutoSyncKindType.None && this.Action != AutoSyncActionType.None;
            }
        }
    }
}
