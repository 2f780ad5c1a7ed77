/*
 * Immutable AutoSync message with the kinds to sync and the action, both fixed by the constructor.
 */
using Connect2.Models.Core;
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    public class AutoSyncMessage : Message
    {
        public AutoSyncMessage(AutoSyncKindType kinds, AutoSyncActionType action) : base(MessageType.AutoSync)
        {
            Kinds = kinds;
            Action = action;
        }

        [JsonProperty("kinds")]
        public AutoSyncKindType Kinds { get; }

        /// <summary>
        /// Serialized under the key "actions".
        /// </summary>
        [JsonProperty("actions")]
        public AutoSyncActionType Action { get; }
    }
}
