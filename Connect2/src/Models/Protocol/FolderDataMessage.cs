using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FolderDataMessage : Message 
    {
        [JsonProperty("folderId")]
        public string FolderID;
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("relativePath")]
        public string RelativePath;
        [JsonProperty("isRoot")]
        public bool IsRoot;
        /// <summary>
        /// contextid goes into ID; the public fields go out as "folderId", "name", "relativePath"
        /// and "isRoot".
        /// </summary>
        public FolderDataMessage(string contextid, string folderId, string name, string relativePath, bool isRoot) : base(MessageType.FolderData)
        {
            ID = contextid;
            
            FolderID = folderId;

            Name = name;

            RelativePath = relativePath;

            IsRoot = isRoot;
        }
    }
}
