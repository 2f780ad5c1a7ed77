using Connect2.Foundation.Util;
using Connect2.Models.Core;

using GalaSoft.MvvmLight.Ioc;

namespace Connect2.Models
{
    /// <summary>
    /// Looks up a CoreContext by id; Count reports how many are held.
    /// </summary>
    public interface IContextCollection
    {
        int Count { get; }

        CoreContext GetContext(string id);
    }
}
