/*
 * Contract for a sharing channel: it creates a CoreContext for a device, then connects, accepts,
 * rejects, disconnects or unpairs through that context, and raises PeerRequested for incoming
 * requests.
 */
using Connect2.Models.Channel;

namespace Connect2.Models
{
    using Core;

    using System;

    public interface ISharable
    {
        event Action<CoreContext> PeerRequested;

        CoreContext Initialize(Device device);
       
        /// <summary>
        /// The result reports whether the connection attempt succeeded.
        /// </summary>
        bool Connect(CoreContext context);
       
        void CancelConnect(CoreContext context);
       
        void Disconnect(CoreContext context);
       
        void Accept(CoreContext context);
       
        void Reject(CoreContext context);
       
        void Unpair(CoreContext context);
       
        void Close();
    }
}
