using Connect2.Models.Protocol;
using System;
using System.Collections.Generic;

namespace Connect2.Models.Channel
{
	internal class MessageQueue
	{
		private const int MaxCmdQueueCount = 32;
		private const int MaxDataQueueCount = 5000;
		private readonly Queue<PacketBase> _CommandQueue;
		private readonly Queue<PacketBase> _DataQueue;
		private readonly object l = new object();

		public MessageQueue()
		{
			_CommandQueue = new Queue<PacketBase>();
			_DataQueue = new Queue<PacketBase>();
		}

		public bool IsMessageQueueAvailable
		{
			get
			{
				lock (l)
				{
					return _CommandQueue.Count + _DataQueue.Count > 0;
				}
			}
		}

		public bool Enqueue(PacketBase packet)
		{
			lock (l)
			{
				if (packet.Header.PacketType == PacketType.General || (byte)packet.Header.PacketType == 0)
				{
					if (_CommandQueue.Count < MaxCmdQueueCount)
					{
						_CommandQueue.Enqueue(packet);
						return true;
					}
					return false;
				}
				if (packet.Header.PacketType == PacketType.Data)
				{
					if (_DataQueue.Count < MaxDataQueueCount)
					{
						_DataQueue.Enqueue(packet);
						return true;
					}
					return false;
				}
				throw new ArgumentException();
			}
		}

		public bool TryDequeue(out PacketBase packet)
		{
			lock (l)
			{
				if (_CommandQueue.Count > 0)
				{
					packet = _CommandQueue.Dequeue();
					return true;
				}
				if (_DataQueue.Count > 0)
				{
					packet = _DataQueue.Dequeue();
					return true;
				}
				packet = null;
				return false;
			}
		}

		public void Clear()
		{
			lock (l)
			{
				_DataQueue.Clear();
				_CommandQueue.Clear();
			}
		}
	}
}
