/*
 * Holds the outgoing or incoming packets of a SocketChannel in two bounded FIFO queues guarded by
 * one lock. General and heartbeat packets go to a command queue that holds 32, and data packets go
 * to a data queue that holds 5000. Dequeuing always drains commands first, so control traffic
 * overtakes queued file data.
 */
namespace Connect2.Models.Channel
{
    using System;
    using System.Collections.Generic;
    using Connect2.Models.Protocol;
    using Connect2.Foundation.Util;

    internal class MessageQueue
    {
        private const int MaxCmdQueueCount = 32;
        private const int MaxDataQueueCount = 5000;
        private readonly Queue<PacketBase> _CommandQueue;
        private readonly Queue<PacketBase> _DataQueue;
        private readonly object syncRoot = new object();

        public MessageQueue()
        {
            this._CommandQueue = new Queue<PacketBase>();
            this._DataQueue = new Queue<PacketBase>();
        }

        /// <summary>
        /// True when either queue holds a packet. The value is a snapshot that another thread may
        /// change right after the lock is released.
        /// </summary>
        public bool IsMessageQueueAvailable
        {
            get
            {
                lock (syncRoot)
                {
                    return _CommandQueue.Count + _DataQueue.Count > 0;
                }
            }
        }

        /// <summary>
        /// Returns false rather than blocking when the matching queue is full; the channel's
        /// callers retry every 100 ms. Any other packet type throws ArgumentException.
        /// </summary>
        public bool Enqueue(PacketBase packet)
        {
            lock (syncRoot)
            {
                if (packet.Header.PacketType == PacketType.General || packet.Header.PacketType == PacketType.HeartBeat)
                {
                    if (_CommandQueue.Count < MaxCmdQueueCount)
                    {
                        this._CommandQueue.Enqueue(packet);
                        return true;
                    }
                    return false;
                }
                else if(packet.Header.PacketType == PacketType.Data)
                {
                    if (_DataQueue.Count < MaxDataQueueCount)
                    {
                        this._DataQueue.Enqueue(packet);
                        return true;
                    }
                    return false;
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }

        /// <summary>
        /// Commands have strict priority: a data packet comes out only when the command queue is
        /// empty.
        /// </summary>
        public bool TryDequeue(out PacketBase packet) {
            lock (syncRoot)
            {
                if (_CommandQueue.Count > 0)
                {
                    packet = _CommandQueue.Dequeue();
                    return true;
                }
                else if(_DataQueue.Count > 0)
                {
                    packet = _DataQueue.Dequeue();
                    return true;
                }
                else
                {
                    packet = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Drops every queued packet in both queues under the lock.
        /// </summary>
        public void Clear()
        {
            lock(syncRoot)
            {
                this._DataQueue.Clear();
                this._CommandQueue.Clear();
            }
        }
    }
}
