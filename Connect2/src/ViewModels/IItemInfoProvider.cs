/*
 * Fetches item counts and pages of PhoneItemInfo asynchronously by browse type and relative path.
 * The callbacks receive the type and path back, along with an integer and, for items, the list.
 */
using System.Collections.Generic;

using Connect2.Models.Core;
using Connect2.Models.Protocol;

namespace Connect2.ViewModels
{
    public interface IItemInfoProvider
    {
        int Size { get; }
        void GetCountAsync(BrowseType type, string RelativePath, System.Action<BrowseType, string, int> callback);
        void GetItemsAsync(int startIndex, BrowseType type, string RelativePath, System.Action<BrowseType, string, int, IList<PhoneItemInfo>> callback);
    }
}
