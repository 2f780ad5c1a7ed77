/*
 * Gets phone item counts and fixed-size pages from the core context and routes each asynchronous
 * reply back to the caller that asked for it. Each request stores its callback in a dictionary
 * under a key built from the browse type and path, plus the item offset for pages, and then sends
 * the request. When the matching core context event fires, the handler rebuilds the same key and
 * calls the stored callback. Replies with no matching key are dropped.
 */
using System;
using System.Collections.Generic;
using Connect2.Models.Core;
using Connect2.Models.Protocol;

namespace Connect2.ViewModels
{
    public class PhoneItemInfoProvider : IItemInfoProvider
    {
        /// <summary>
        /// Page size: page number n maps to item offset n * 25.
        /// </summary>
        public int Size { get; } = 25;
        private CoreContext coreContext;

        IDictionary<PhoneItemsCountKey, Action<BrowseType, string, int>> PhoneItemsCountDic;
        IDictionary<PhoneItemsKey, Action<BrowseType, string, int, IList<PhoneItemInfo>>> PhoneItemsDic;
        public PhoneItemInfoProvider(CoreContext coreContext)
        {
            PhoneItemsCountDic = new Dictionary<PhoneItemsCountKey, Action<BrowseType, string, int>>();
            PhoneItemsDic = new Dictionary<PhoneItemsKey, Action<BrowseType, string, int, IList<PhoneItemInfo>>>();

            this.coreContext = coreContext;
            coreContext.PhoneItemsCountReceived += CoreContext_PhoneItemsCountReceived;
            coreContext.PhoneItemsReceived += CoreContext_PhoneItemsReceived;
        }

        public void GetCountAsync(BrowseType type, string relativePath, Action<BrowseType, string, int> callback)
        {
            // A second request for the same type and path replaces the earlier callback. Entries
            // stay after they fire, so a later reply with that key calls the callback again.
            PhoneItemsCountDic[new PhoneItemsCountKey { Type = type, Path = relativePath }] = callback;
            coreContext.GetPhoneItemsCount(type, relativePath);
        }


        public void GetItemsAsync(int startIndex, BrowseType type, string relativePath, Action<BrowseType, string, int, IList<PhoneItemInfo>> callback)
        {
            // The key stores the item offset, not the page number, because the reply event reports
            // the offset. For example, page 2 is stored as offset 50.
            PhoneItemsDic[new PhoneItemsKey { Type = type, Path = relativePath, Index = startIndex * Size }] = callback;
            coreContext.GetPhoneItems(type, startIndex * Size, Size, relativePath);
        }

        #region ICoreContext Event
        private void CoreContext_PhoneItemsReceived(BrowseType type, string path, int index, List<PhoneItemInfo> phoneItems)
        {
            if (PhoneItemsDic.TryGetValue(new PhoneItemsKey { Type = type, Path = path, Index = index }, out Action<BrowseType, string, int, IList<PhoneItemInfo>> callback))
            {
                // The offset is converted back to a page number, so offset 50 reaches the callback
                // as page 2.
                callback(type, path, index / Size, phoneItems);
            }
        }

        private void CoreContext_PhoneItemsCountReceived(BrowseType type, string path, int count)
        {
            if (PhoneItemsCountDic.TryGetValue(new PhoneItemsCountKey { Type = type, Path = path }, out Action<BrowseType, string, int> callback))
            {
                callback(type, path, count);
            }
        }
        #endregion

        #region Struct
        /// <summary>
        /// These are structs, so dictionary lookups compare field values. A key rebuilt from event
        /// data matches the stored one when type and path are equal, including ordinal string
        /// equality on the path.
        /// </summary>
        public struct PhoneItemsCountKey
        {
            public BrowseType Type { get; set; }
            public string Path { get; set; }
        }

        public struct PhoneItemsKey
        {
            public BrowseType Type { get; set; }
            public string Path { get; set; }
            public int Index { get; set; }
        }
        #endregion
    }
}
