/*
 * Sends a list of item descriptions as JSON, split over as many FileListMessage objects as needed
 * so each serialized message stays under a byte limit. FileListSplitHelper grows a window of items
 * one at a time, serializes each candidate and measures it in UTF-8, then closes the window just
 * before the item that overflows. Every chunk carries the same ID, auto-sync flag and total item
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connect2.Models.Core;
using Connect2.Util;
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class FileListMessage : Message
    {
        /// <summary>
        /// Used by Json.NET on receipt; the internal properties are still serialized because they
        /// carry JsonProperty.
        /// </summary>
        [JsonConstructor]
        internal FileListMessage():base(MessageType.FileList)
        {

        }

        internal FileListMessage(string id, IEnumerable<ItemInfoBase> fileList, bool isForAutoSync) : base(MessageType.FileList)
        {
            ID = id;
            Contents = fileList;
            IsForAutoSync = isForAutoSync;
        }

        [JsonProperty("itemList")]
        internal IEnumerable<ItemInfoBase> Contents { get; set; }

        /// <summary>
        /// Total across all chunks, not the number in this message.
        /// </summary>
        [JsonProperty("totalcount")]
        internal int TotalFileCounts { get; set; }

        [JsonProperty("isForAutoSync")]
        internal bool IsForAutoSync { get; set; }
    }

    class FileListSplitHelper
    {
        private string _Id;
        private List<ItemInfoBase> _Items;
        private bool _isForAutoSync;
        internal FileListSplitHelper(String id, IEnumerable<ItemInfoBase> items, bool isForAutoSync = false)
        {
            _Id = id;
            // Copied to a list so GetRange can slice it; a null items argument throws here.
            _Items = items.ToList();
            _isForAutoSync = isForAutoSync;
        }

        /// <summary>
        /// Returns null, not an empty list, when the ID is empty or there are no items; throws
        /// ArgumentException when one item alone reaches the limit.
        /// </summary>
        internal List<Message> GetAllFileListMessage()
        {
            List<Message> msgList = new List<Message>();
            if (String.IsNullOrEmpty(_Id) || _Items == null || _Items.Count() <= 0)
            {
                return null;
            }
            int idLength = System.Text.Encoding.UTF8.GetBytes(_Id).Length;
            // Limit is 8000 bytes minus the ID's UTF-8 length and 4 more; a 36-byte ID gives 7960.
            int maxContentBytesLength = 8000 - idLength - 4;
            int totalCount = _Items.Count();
            int startIndex = 0;
            int currentIndex = 1;
            FileListMessage msg = null;
            int i = 0;
            // Invariant: i is the last index in the candidate window, i = startIndex +
            // currentIndex - 1. Three items where only the third overflows give windows [0], [0,1]
            // and [0,1,2]; the last emits [0,1] and restarts at 2, and [2] is added after the
            // loop, giving two messages.
            while (i < totalCount)
            {
                msg = new FileListMessage(_Id, _Items.GetRange(startIndex, currentIndex), _isForAutoSync);
                msg.TotalFileCounts = totalCount;
                string jsonStr = Convertor.ToJson(msg);
                int bytesLength = System.Text.Encoding.UTF8.GetBytes(jsonStr).Length;
                if (bytesLength >= maxContentBytesLength)
                {
                    if (currentIndex <= 1)
                    {//无法压入任何一个文件条目信息的话
                        throw new ArgumentException();
                    }
                    FileListMessage temp_Msg = new FileListMessage(_Id, _Items.GetRange(startIndex, currentIndex - 1), _isForAutoSync);
                    temp_Msg.TotalFileCounts = totalCount;
                    msgList.Add(temp_Msg);
                    msg = null;
                    // i is not advanced, so the item that overflowed opens the next window.
                    startIndex = i;
                    currentIndex = 1;
                    continue;
                }
                else
                {
                    currentIndex++;
                    i++;
                }
            }
            // Holds the final window that fit; it is non-null whenever the loop ran.
            if (msg != null)
            {
                msgList.Add(msg);
            }

            return msgList;
        }
    }
}
