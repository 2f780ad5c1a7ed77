using System.Collections.Generic;

namespace Connect2.Models
{
    /// <summary>
    /// A trusted device can be removed either by its id or by the instance.
    /// </summary>
    public interface ITrustDeviceCollection
    {
        IEnumerable<TrustDevice> TrustDevices { get; }

        void Add(TrustDevice device);

        void Remove(string id);

        void Remove(TrustDevice device);
    }
}
