/*
 * Lists trusted devices and supports adding one and removing one by string id or by instance.
 */
using System.Collections.Generic;

namespace Connect2.Models
{
    public interface ITrustDeviceCollection
    {
        IEnumerable<TrustDevice> TrustDevices { get; }

        void Add(TrustDevice device);
        void Remove(string id);
        void Remove(TrustDevice device);
    }
}
