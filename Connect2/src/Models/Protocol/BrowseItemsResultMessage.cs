/*
 * Reply carrying one page of browse results: the starting offset plus separate file and directory
 * lists under "files" and "dirs".
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Connect2.Models.Core;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BrowseItemsResultMessage : BrowseMessage
    {
        public BrowseItemsResultMessage(BrowseType type, int index, List<FileItem> fileItems, List<DirectoryItem> directoryItems, string path)
            : base(type, path, MessageType.BrowseItemsResult)
        {
            Index = index;
            // The lists are stored as given, not copied, so later changes to them show in the
            // message.
            FileItems = fileItems;
            DirectoryItems = directoryItems;
        }

        [JsonProperty("offset")]
        public int Index { get; }

        [JsonProperty("files")]
        public List<FileItem> FileItems { get; }

        [JsonProperty("dirs")]
        public List<DirectoryItem> DirectoryItems { get; }
    }
}
