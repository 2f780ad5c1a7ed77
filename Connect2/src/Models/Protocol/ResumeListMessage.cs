/*
 * ResumeList message with item descriptions and the overall count, plus a splitter that cuts a
 * long list into such messages whose UTF-8 JSON stays below 8000 bytes minus the ID's bytes and 4.
 * The splitter grows a window one item at a time, serializes and measures each candidate, and
 * emits the window just before the item that overflows.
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
    class ResumeListMessage : Message
    {
        [JsonConstructor]
        internal ResumeListMessage():base(MessageType.ResumeList)
        {

        }
        internal ResumeListMessage(string id, IEnumerable<ItemInfoBase> fileList) : base(MessageType.ResumeList)
        {
            ID = id;
            Contents = fileList;
        }
        [JsonProperty("itemList")]
        internal IEnumerable<ItemInfoBase> Contents { get; set; }
        /// <summary>
        /// Same total on every chunk, not the count in this one.
        /// </summary>
        [JsonProperty("totalcount")]
        internal int TotalFileCounts { get; set; }

    }
    class ResumeListSplitHelper
    {
        private string _Id;
        private List<ItemInfoBase> _Items;
        internal ResumeListSplitHelper(String id, IEnumerable<ItemInfoBase> items)
        {
            _Id = id;
            _Items = items.ToList();
        }

        /// <summary>
        /// Returns null for an empty ID or no items, and throws ArgumentException when one item
        /// alone reaches the limit.
        /// </summary>
        internal List<Message> GetAllFileListMessage()
        {
            List<Message> msgList = new List<Message>();
            if (String.IsNullOrEmpty(_Id) || _Items == null || _Items.Count() <= 0)
            {
                return null;
            }
            int idLength = System.Text.Encoding.UTF8.GetBytes(_Id).Length;
            // For example a 10-byte ID leaves 7986 bytes.
            int maxContentBytesLength = 8000 - idLength - 4;
            int totalCount = _Items.Count();
            int startIndex = 0;
            int currentIndex = 1;
            ResumeListMessage msg = null;
            int i = 0;
            while (i < totalCount)
            {
                msg = new ResumeListMessage(_Id, _Items.GetRange(startIndex, currentIndex));
                msg.TotalFileCounts = totalCount;
                string jsonStr = Convertor.ToJson(msg);
                int bytesLength = System.Text.Encoding.UTF8.GetBytes(jsonStr).Length;
                // Reaching the limit is enough: a message of exactly that size is split too.
                if (bytesLength >= maxContentBytesLength)
                {
                    if (currentIndex <= 1)
                    {//无法压入任何一个文件条目信息的话
                        throw new ArgumentException();
                    }
                    ResumeListMessage temp_Msg = new ResumeListMessage(_Id, _Items.GetRange(startIndex, currentIndex - 1));
                    temp_Msg.TotalFileCounts = totalCount;
                    msgList.Add(temp_Msg);
                    msg = null;
                    // The overflowing item starts the next window because i stays put.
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
            // Adds the last window that fit.
            if (msg != null)
            {
                msgList.Add(msg);
            }

            return msgList;
        }
    }
    

}
