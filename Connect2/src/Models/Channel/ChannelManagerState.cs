/*
 * Declares five manager states, with Idle fixed at 0 and the rest numbered in order.
 */
using System.Net.Sockets;
using NLog;
using Connect2.Foundation;
using Connect2.Foundation.Util;
using Connect2.Models.Core;
using Connect2.Models.Protocol;

namespace Connect2.Models.Channel
{
    public enum ChannelManagerState
    {
        Idle = 0,
        Running,
        Closing,
        Closed,
        Faulted,
    }
}
