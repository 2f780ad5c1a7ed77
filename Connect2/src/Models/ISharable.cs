/*
 * Declares connection and pairing operations that act on a CoreContext. Initialize builds a
 * context from a Device, and Connect reports success as a bool. The other calls accept, reject,
 * unpair or disconnect a context, or start, stop, enable and disable its auto sync. PeerRequested
 * delivers a context, and Close takes none.
 */
using System;

using Connect2.Foundation.Util;
using Connect2.Foundation.Metrics;

using Connect2.Models.Channel;
using Connect2.Models.Core;

namespace Connect2.Models
{
    public interface ISharable
    {
        event Action<CoreContext> PeerRequested;

        CoreContext Initialize(Device device);

        bool Connect(CoreContext context);
        void CancelConnect(CoreContext context);
        void Disconnect(CoreContext context);

        void Accept(CoreContext context);
        void Reject(CoreContext context);

        void Unpair(CoreContext context);

        void StartAutoSync(CoreContext context, MetricManager.SyncType type);

        void StopAutoSync(CoreContext context);

        void EnableAutoSync(CoreContext context);

        void DisableAutoSync(CoreContext context);

        void Close();
    }
}
