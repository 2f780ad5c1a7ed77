/*
 * Exposes the number of contexts and lookup of a CoreContext by string id.
 */
using Connect2.Models.Core;


namespace Connect2.Models
{
    public interface IContextCollection
    {
        int Count { get; }

        CoreContext GetContext(string id);
    }
}
