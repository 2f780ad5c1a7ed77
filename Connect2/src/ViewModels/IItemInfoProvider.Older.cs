/*
 * A callback-based source of phone items: callers get a count, then fetch items from a start
 * index, filtered by browse type and relative path.
 */
using System;
using System.Collections.Generic;
using Connect2.Models.Core;
using Connect2.Models.Protocol;

namespace Connect2.ViewModels
{
    public interface IItemInfoProvider
    {
        int Size { get; }

        void GetCountAsync(BrowseType type, string RelativePath, Action<int> callback);

        void GetItemsAsync(int startIndex, BrowseType type, string RelativePath, Action<int, IList<PhoneItemInfo>> callback);
    }
}
