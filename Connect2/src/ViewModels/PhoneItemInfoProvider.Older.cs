/*
 * Turns the event-based replies of CoreContext into per-request callbacks. A request stores its
 * callback under a key of browse type and path, plus the absolute start offset for item requests,
 * then asks CoreContext. The matching event handler rebuilds that key from the reply, finds the
 * callback and calls it; replies with no stored key are ignored. Page numbers become item offsets
 * of Size (25) on the way out and page numbers again on the way back. A request with an equal key
 * replaces the earlier callback, and entries stay in the dictionaries after they are used.
 */
using System;
using System.Collections.Generic;
using Connect2.Models.Core;
using Connect2.Models.Protocol;

namespace Connect2.ViewModels
{
    public class PhoneItemInfoProvider : IItemInfoProvider
    {
        private CoreContext coreContext;
        /// <summary>
        /// The keys are structs with default value equality, so a freshly built key with the same
        /// field values finds the stored entry.
        /// </summary>
        private IDictionary<PhoneItemsCountKey, Action<int>> PhoneItemsCountDic = new Dictionary<PhoneItemsCountKey, Action<int>>();
        private IDictionary<PhoneItemsKey, Action<int, IList<PhoneItemInfo>>> PhoneItemsDic = new Dictionary<PhoneItemsKey, Action<int, IList<PhoneItemInfo>>>();

        public int Size
        {
            get;
        } = 25;

        public PhoneItemInfoProvider(CoreContext coreContext)
        {
            this.coreContext = coreContext;
            coreContext.PhoneItemsCountReceived += CoreContext_PhoneItemsCountReceived;
            coreContext.PhoneItemsReceived += CoreContext_PhoneItemsReceived;
        }

        public void GetCountAsync(BrowseType type, string relativePath, Action<int> callback)
        {
            // Keyed by type and path only, so two count requests for the same folder keep just the
            // later callback.
            PhoneItemsCountDic[new PhoneItemsCountKey() { Type = type, Path = relativePath }] = callback;

            coreContext.GetPhoneItemsCount(type, relativePath);
        }

        public void GetItemsAsync(int startIndex, BrowseType type, string relativePath, Action<int, IList<PhoneItemInfo>> callback)
        {
            // Example: startIndex 2 is stored as Index 50 and asks for items 50 to 74.
            PhoneItemsDic[new PhoneItemsKey() { Type = type, Path = relativePath, Index = startIndex * Size }] = callback;

            coreContext.GetPhoneItems(type, startIndex * Size, Size, relativePath);
        }

        private void CoreContext_PhoneItemsReceived(BrowseType type, string path, int index, List<PhoneItemInfo> phoneItems)
        {
            Action<int, IList<PhoneItemInfo>> callback;
            if (PhoneItemsDic.TryGetValue(new PhoneItemsKey() { Type = type, Path = path, Index = index }, out callback))
            {
                // The offset is turned back into a page number: 50 / 25 gives page 2.
                callback(index / Size, phoneItems);
            }
        }

        private void CoreContext_PhoneItemsCountReceived(BrowseType type, string path, int count)
        {
            Action<int> callback;
            if (PhoneItemsCountDic.TryGetValue(new PhoneItemsCountKey() { Type = type, Path = path }, out callback))
            {
                callback(count);
            }
        }

        /// <summary>
        /// Lookup key for count replies; it must match the type and path that CoreContext sends
        /// back.
        /// </summary>
        public struct PhoneItemsCountKey
        {
            public BrowseType Type { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// Lookup key for item replies; Index holds the item offset, not the page number.
        /// </summary>
        public struct PhoneItemsKey
        {
            public BrowseType Type { get; set; }
            public string Path { get; set; }
            public int Index { get; set; }
        }
    }
}
