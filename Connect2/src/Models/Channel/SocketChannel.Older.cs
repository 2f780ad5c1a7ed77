/*
 * Wraps one TCP connection as a framed, optionally encrypted message pipe driven by three
 * background workers. The read worker pulls fixed 8 KB frames off the socket, decrypts and parses
 * them, and queues packets for the dispatch worker, which calls handlers keyed by MessageType or
 * the file-data and thumbnail callbacks. Outgoing packets pass through a send queue drained by the
 * send worker, which encrypts with AesSic when it is set. Until a cipher exists, only plaintext
 * password-check messages are handled. Timers armed by the first SendCommand send heartbeats and
 * fault the channel after 30 seconds without a received frame.
 */
using Connect2.Models.Protocol;
using Connect2.Security;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace Connect2.Models.Channel
{
	public class SocketChannel
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// _SendQueue is filled by the send methods and heartbeats and drained by SendMessageProc;
		/// _ReceivedQueue is filled by HandleReceivedData and drained by HandleReceiveMsgProc.
		/// </summary>
		private readonly MessageQueue _SendQueue = new MessageQueue();
		private readonly MessageQueue _ReceivedQueue = new MessageQueue();
		/// <summary>
		/// Each signal wakes its worker after an enqueue; Close sets both so blocked workers wake
		/// and see cancellation.
		/// </summary>
		private readonly AutoResetEvent _receiveSignal = new AutoResetEvent(false);
		private readonly AutoResetEvent _sendSignal = new AutoResetEvent(false);
		private readonly TcpClient _tcpClient;
		/// <summary>
		/// One string handler per MessageType, and the last registration wins; general packets
		/// whose type has no entry are dropped.
		/// </summary>
		private readonly IDictionary<MessageType, Action<string>> messageHandlers = new Dictionary<MessageType, Action<string>>();
		private BackgroundWorker _receiveWorker;
		/// <summary>
		/// _readWorker runs the socket reader ReceiveMessageProc, while _receiveWorker runs the
		/// queue dispatcher HandleReceiveMsgProc.
		/// </summary>
		private BackgroundWorker _readWorker;
		private BackgroundWorker _sendWorker;
        private int _heartBeatInterval = 10000;
        private int _timerOutInterval = 30000;

		private Action<DataMessage> HandleDataMessage;
		private Action<DataMessage> HandleThumbnailMessage;
		private Action<string, int> HandleItemTransferChanged;
		private Func<string, bool> PreCheckItemState;

		/// <summary>
		/// Raised at most once, for the first frame read; the AesSic it returns becomes the channel
		/// cipher and null faults the channel.
		/// </summary>
		public event Func<byte[], AesSic> FirstPacketArrived;
		private bool firstPacket = true;
		
		private State _state;
		/// <summary>
		/// Null means plaintext: outgoing packets go unencrypted and incoming frames take the
		/// password-check path.
		/// </summary>
		internal AesSic AesSic;
		internal Action SocketFaulted;
		private System.Timers.Timer _heartBeatTimer;
		private System.Timers.Timer _timeOutTimer;
		private bool _isConnectionInitiator;

		public SocketChannel(TcpClient client, bool isConnectionInitiator)
		{
			_tcpClient = client;
			_isConnectionInitiator = isConnectionInitiator;
		}

		/// <summary>
		/// Fires only when no frame restarted the timer within 30 s; ignored unless the channel is
		/// Running.
		/// </summary>
		private void _timeOutTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (_state != State.Running)
			{
				return;
			}
			OnFault();
		}

		/// <summary>
		/// Sends a heartbeat only when IsMessageQueueAvailable on the send queue is false.
		/// </summary>
		private void _heartBeatTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (_SendQueue.IsMessageQueueAvailable)
			{
				return;
			}
			SendHeartBeat();
		}

		internal IPEndPoint RemoteEndPoint => _tcpClient?.Client?.RemoteEndPoint as IPEndPoint;

		public void RegisterHandler(MessageType type, Action<string> action)
		{
			if (!messageHandlers.ContainsKey(type))
			{
				messageHandlers.Add(type, action);
			} 
			else
			{
				messageHandlers[type] = action;
			}
		}

		/// <summary>
		/// Only FileData and Thumbnail take typed handlers; any other type throws
		/// ArgumentException.
		/// </summary>
		public void RegisterHandler(MessageType type, Action<DataMessage> action)
		{
            if (type == MessageType.FileData)
            {
				HandleDataMessage = action;
            } 
			else if(type == MessageType.Thumbnail)
            {
				HandleThumbnailMessage = action;
			}
			else
            {
				throw new ArgumentException();
            }
		}

		public void RegisterItemTransferChanged(Action<string, int> action)
		{
			HandleItemTransferChanged = action;
		}

		public void RegisterPreCheckItemState(Func<string, bool> func)
		{
			PreCheckItemState = func;
		}

		/// <summary>
		/// Dropped unless Running. Enqueue is retried every 100 ms while the queue refuses, so the
		/// caller blocks until it succeeds. The first command starts both timers; a channel on
		/// which SendCommand is never called has no heartbeat or idle timeout.
		/// </summary>
		public void SendCommand(Message msg)
		{
			if (_state != State.Running)
			{
				return;
			}
			GeneralPacket generalPacket = new GeneralPacket(msg);
			while (!_SendQueue.Enqueue(generalPacket))
			{
				Thread.Sleep(100);
			}
			_sendSignal.Set();
			if (!_heartBeatTimer.Enabled)
            {
				_heartBeatTimer.Start();
				_timeOutTimer.Start();
            }
		}

		public void SendData(FileDataMessage msg)
		{
			if (_state != State.Running)
			{
				return;
			}
			DataPacket dataPacket = new DataPacket(msg);
			// SendMessageProc checks for the Data type before the cancel check and progress
			// report.
			dataPacket.Header.PacketType = PacketType.Data;
			while (!_SendQueue.Enqueue(dataPacket))
			{
				Thread.Sleep(100);
			}
			_sendSignal.Set();
		}

		/// <summary>
		/// Writes straight to the socket, bypassing the queue, the Running check and encryption, so
		/// the password exchange works before a cipher exists; any send error faults the channel.
		/// </summary>
		public void SendPasswordCheckMessage(Message msg)
		{
			GeneralPacket generalPacket = new GeneralPacket(msg);
			try
			{
				_tcpClient.Client.Send(generalPacket.ToBytes());
			}
			catch(Exception e)
			{
				OnFault();
			}
		}

		private void SendHeartBeat()
		{
			if (_state != State.Running)
			{
				return;
			}
			HeartbeatPacket heartbeatPacket = new HeartbeatPacket();
			if (_SendQueue.Enqueue(heartbeatPacket))
			{
				_sendSignal.Set();
			}
		}

        /// <summary>
        /// The timers are created here but left stopped until the first SendCommand.
        /// </summary>
        internal void Start()
		{
			_receiveWorker = new BackgroundWorker
			{
				WorkerSupportsCancellation = true
			};
			_receiveWorker.DoWork += HandleReceiveMsgProc;
			_receiveWorker.RunWorkerAsync();
			_readWorker = new BackgroundWorker
			{
				WorkerSupportsCancellation = true
			};
			_readWorker.DoWork += ReceiveMessageProc;
			_readWorker.RunWorkerAsync();
			_sendWorker = new BackgroundWorker
			{
				WorkerSupportsCancellation = true
			};
			_sendWorker.DoWork += SendMessageProc;
			_sendWorker.RunWorkerAsync();
			_heartBeatTimer = new System.Timers.Timer(_heartBeatInterval);
			_heartBeatTimer.Elapsed += _heartBeatTimer_Elapsed;
			_heartBeatTimer.AutoReset = true;
			_timeOutTimer = new System.Timers.Timer(_timerOutInterval);
			_timeOutTimer.Elapsed += _timeOutTimer_Elapsed;
			_timeOutTimer.AutoReset = true;
			_state = State.Running;
		}

		/// <summary>
		/// Acts only from Running; queued outgoing packets are discarded and the signals wake
		/// workers blocked on them.
		/// </summary>
		internal void Close()
		{
			if (_state != State.Running)
			{
				return;
			}
			_state = State.Closing;
			_SendQueue.Clear();
			_readWorker.CancelAsync();
			_sendWorker.CancelAsync();
			_receiveWorker.CancelAsync();
			_sendSignal.Set();
			_receiveSignal.Set();
			if(_heartBeatTimer != null)
            {
				_heartBeatTimer.Stop();
            }
			if (_timeOutTimer != null)
			{
				_timeOutTimer.Stop();
			}
			try
			{
				if (_tcpClient != null)
				{
					_tcpClient.Close();
				}
			}
			catch
			{
			}
			_state = State.Closed;
		}

		/// <summary>
		/// Idle is the default before Start; OnFault sets Faulted after Close.
		/// </summary>
		private enum State
		{
			Idle,
			Running,
			Closing,
			Closed,
			Faulted
		}

		/// <summary>
		/// Drains the send queue, then blocks on _sendSignal until the next enqueue or Close. File
		/// data whose item PreCheckItemState rejects is skipped; after each file-data send,
		/// HandleItemTransferChanged gets its FileID and BuffLength. Errors are caught per packet,
		/// so one failed send does not end the loop.
		/// </summary>
		private void SendMessageProc(object sender, DoWorkEventArgs args)
		{
			BackgroundWorker backgroundWorker = sender as BackgroundWorker;
			if (backgroundWorker == null)
			{
				return;
			}
			PacketBase packetBase = null;
			while (!backgroundWorker.CancellationPending)
			{
				while (_SendQueue.IsMessageQueueAvailable && _SendQueue.TryDequeue(out packetBase))
				{
					try
					{
						if(packetBase.Header.PacketType==PacketType.Data && packetBase.Header.MsgType == MessageType.FileData)
                        {
                            var msgData = ((DataPacket)packetBase).Body as FileDataMessage;
                            // 取消后不发送
                            if(PreCheckItemState!=null && !PreCheckItemState(msgData.FileID))
                            {
                                continue;
                            }
						}
						_tcpClient.Client.Send(EncryptoPacket(packetBase));
                        if (packetBase.Header.PacketType == PacketType.Data && packetBase.Header.MsgType == MessageType.FileData)
                        {
                            var msgData = ((DataPacket)packetBase).Body as FileDataMessage;
							HandleItemTransferChanged?.Invoke(msgData.FileID, msgData.BuffLength);
						}
					}
					catch (Exception ex)
					{
					}
				}
				_sendSignal.WaitOne();
			}
		}

        /// <summary>
        /// Reads one 8192-byte frame per pass. A null frame, a missing socket or any exception
        /// faults the channel and ends the worker. Each frame restarts the idle timer before being
        /// routed by whether a cipher is set.
        /// </summary>
        private void ReceiveMessageProc(object sender, DoWorkEventArgs args)
		{
			var backgroundWorker = sender as BackgroundWorker;
			if (backgroundWorker == null)
			{
				return;
			}
			while (!backgroundWorker.CancellationPending)
			{
                try
                {
					System.Threading.Thread.Sleep(1);
					if (_tcpClient == null || _tcpClient.Client == null)
					{
						OnFault();
						return;
					}
					byte[] bytes = Receive(8 * 1024);
					// The first non-null frame picks the cipher when FirstPacketArrived has a
					// subscriber; that frame is then decrypted again in HandleReceivedData.
					if (FirstPacketArrived != null && bytes != null && firstPacket)
					{
						firstPacket = false;
						var aesSic = FirstPacketArrived?.Invoke(bytes);
						if (aesSic == null)
						{
							OnFault();
							return;
						}
						AesSic = aesSic;
					}
					if (_timeOutTimer != null)
					{
						_timeOutTimer.Stop();
						_timeOutTimer.Start();
					}
					if (bytes == null)
					{
						OnFault();
						return;
					}
					if (AesSic == null)
					{
						HandlePasswordCheckData(bytes);
					}
					else
					{
						HandleReceivedData(bytes);
					}
				}
                catch (Exception ex)
                {
					OnFault();
					return;
                }
			}
		}

        /// <summary>
        /// Runs handlers off the socket-reading thread. General bodies are decoded as UTF-8 and
        /// passed to the handler for their MessageType; data bodies go to the file-data or
        /// thumbnail callback. Handler exceptions are swallowed and dispatch moves on.
        /// </summary>
        private void HandleReceiveMsgProc(object sender, DoWorkEventArgs args)
		{
			var backgroundWorker = sender as BackgroundWorker;
			if (backgroundWorker == null)
			{
				return;
			}
			while (!backgroundWorker.CancellationPending)
			{
				PacketBase packetBase = null;
				while (_ReceivedQueue.IsMessageQueueAvailable && _ReceivedQueue.TryDequeue(out packetBase))
				{
                    try
                    {
						if (packetBase.Header.PacketType == PacketType.General)
						{
							var generalPacket = (GeneralPacket)packetBase;
							var content = Encoding.UTF8.GetString(generalPacket.Body);
							if (messageHandlers.ContainsKey(generalPacket.Header.MsgType))
							{
								messageHandlers[generalPacket.Header.MsgType]?.Invoke(content);
							}
						}
						else if (packetBase.Header.PacketType == PacketType.Data)
						{
							var dataPacket = (DataPacket)packetBase;
							if (dataPacket.Body.MsgType == MessageType.FileData)
							{
								HandleDataMessage?.Invoke(dataPacket.Body);

							}
							else if(dataPacket.Body.MsgType == MessageType.Thumbnail)
                            {
								HandleThumbnailMessage(dataPacket.Body);
							}
						}
					}
                    catch
                    {

                    }
				}
				_receiveSignal.WaitOne();
			}
		}

		/// <summary>
		/// Loops until exactly length bytes arrive, since one read may return fewer: if the first
		/// read returns 3000 of 8192, the next asks for 5192 at offset 3000. Returns null on a
		/// socket error, zero bytes or an exception once disconnected; an exception while still
		/// connected retries.
		/// </summary>
		private byte[] Receive(int length)
		{
			if (length < 1)
			{
				return null;
			}
			byte[] array = new byte[length];
			Socket client = _tcpClient.Client;
			for (int i = 0; i < length;) {
				if (client == null)
				{
					return null;
				}
				try
				{
					SocketError socketError;
					int received = client.Receive(array, i, length - i, SocketFlags.None, out socketError);
					if (socketError != SocketError.Success)
					{
						return null;
					}
					if (received == 0)
					{
						return null;
					}
					i += received;
				}
				catch
				{
					if (!client.Connected)
					{
						return null;
					}
				}
				Thread.Sleep(1);
			}
			return array;
		}

		/// <summary>
		/// Decrypts the whole frame and reads the header from its start; frames whose packet type
		/// byte is 0 are dropped.
		/// </summary>
		private void HandleReceivedData(byte[] bytes)
		{
			byte[] array = DecryptoPacket(bytes);
			if (array == null)
			{
				return;
			}
			PacketHeader packetHeader = PacketHeader.Parse(array);
			if ((byte)packetHeader.PacketType == 0)
			{
				return;
			}
			if (packetHeader.PacketType == PacketType.Data)
			{
				// A data body is always the 8184 bytes after the first 8, filling the frame (8192
				// - 8 = 8184).
				byte[] array2 = new byte[8184];
				Array.Copy(array, 8, array2, 0, 8184);
				DataPacket dataPacket = DataPacket.FromBytes(packetHeader, array2);
				while (!_ReceivedQueue.Enqueue(dataPacket))
				{
					Thread.Sleep(100);
				}
				_receiveSignal.Set();
				return;
			}
			// General packets take only BodyLength bytes after the first 8; the rest of the frame
			// is ignored.
			byte[] array3 = new byte[packetHeader.BodyLength];
			Array.Copy(array, 8, array3, 0, array3.Length);
			GeneralPacket generalPacket = GeneralPacket.FromBytes(packetHeader, array3);
			while (!_ReceivedQueue.Enqueue(generalPacket))
			{
				Thread.Sleep(100);
			}
			_receiveSignal.Set();
		}

		/// <summary>
		/// Plaintext path used while AesSic is null: only General packets of the five
		/// password-check types are dispatched, directly on the read thread; other frames are
		/// dropped.
		/// </summary>
		private void HandlePasswordCheckData(byte[] bytes)
		{
			PacketHeader packetHeader = PacketHeader.Parse(bytes);
			if (packetHeader != null && packetHeader.PacketType == PacketType.General && IsPasswordCheckMessage(packetHeader.MsgType))
			{
				byte[] array3 = new byte[packetHeader.BodyLength];
				Array.Copy(bytes, 8, array3, 0, array3.Length);
				GeneralPacket generalPacket = GeneralPacket.FromBytes(packetHeader, array3);
				string content = Encoding.UTF8.GetString(generalPacket.Body);
				if (messageHandlers.ContainsKey(generalPacket.Header.MsgType))
				{
					messageHandlers[generalPacket.Header.MsgType]?.Invoke(content);
				}
			}
		}

		private static bool IsPasswordCheckMessage(MessageType type)
		{
			return type == MessageType.PasswordCheckRequire
				|| type == MessageType.PasswordCheckCancel
				|| type == MessageType.PasswordCheckContent
				|| type == MessageType.PasswordCheckOK
				|| type == MessageType.PasswordCheckError;
		}

		/// <summary>
		/// Close tears down only from Running, but the state still becomes Faulted and
		/// SocketFaulted fires on every call.
		/// </summary>
		private void OnFault()
		{
			Close();
			_state = State.Faulted;
			SocketFaulted?.Invoke();
		}
		
		/// <summary>
		/// Without a cipher the packet bytes go out as they are; an exception during serialisation
		/// or encryption yields null.
		/// </summary>
		private byte[] EncryptoPacket(PacketBase packet)
		{
			try
            {
				if(AesSic==null)
                {
					return packet.ToBytes();
				}
				return AesSic.Encrypt(packet.ToBytes());
			}
			catch(Exception e)
            {
				return null;
            }
		}

		/// <summary>
		/// Returns plaintext when AesSic is null and null on a decryption error, which
		/// HandleReceivedData treats as a frame to drop.
		/// </summary>
		private byte[] DecryptoPacket(byte[] body)
		{
			try
			{
				if (AesSic == null)
				{
					return body;
				}
				return AesSic.Decrypt(body);
			}
			catch(Exception e)
            {
				return null;
            }
		}
	}
}
