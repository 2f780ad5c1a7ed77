/*
 * Requests the entry count of one browse type at a path; all fields come from BrowseMessage.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BrowseCountMessage : BrowseMessage
    {
        public BrowseCountMessage(BrowseType type, string path) : base(type, path, MessageType.BrowseCount)
        {

        }
    }
}
