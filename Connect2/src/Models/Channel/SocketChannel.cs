/*
 * Runs one framed TCP connection with three background workers and two timers. The read worker
 * pulls fixed-size frames off the socket, decrypts them, drops heartbeats and pushes packets into
 * the receive queue. The dispatch worker drains that queue and calls the handler registered for
 * each message type, and the send worker drains the send queue, encrypting and writing each
 * packet. Workers sleep on auto-reset events that producers set after each enqueue. Once a command
 * has been sent, a 10-second timer queues heartbeats when nothing is waiting to go out, and a
 * 30-second timer restarted by each received frame faults the channel when the peer falls silent.
 */
namespace Connect2.Models.Channel
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using Connect2.Models.Protocol;
    using NLog;
    using Connect2.Security;
    using System.Collections.Generic;

    public class SocketChannel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly MessageQueue _SendQueue = new MessageQueue();
        private readonly MessageQueue _ReceivedQueue = new MessageQueue();
        /// <summary>
        /// Set after each enqueue into _ReceivedQueue, and by Close, to wake the dispatch worker.
        /// </summary>
        private readonly AutoResetEvent _receiveSignal = new AutoResetEvent(false);
        /// <summary>
        /// Set after each enqueue into _SendQueue, and by Close, to wake the send worker.
        /// </summary>
        private readonly AutoResetEvent _sendSignal = new AutoResetEvent(false);
        private readonly TcpClient _tcpClient;
        /// <summary>
        /// General packets are decoded as UTF-8 and handed to the entry for their MsgType; a type
        /// with no entry is skipped.
        /// </summary>
        private readonly IDictionary<MessageType, Action<string>> messageHandlers = new Dictionary<MessageType, Action<string>>();
        private Action<DataMessage> HandleDataMessage;
        private Action<DataMessage> HandleThumbnailMessage;
        private Action<string, int> HandleItemTransferChanged;
        private Func<string, bool> PreCheckItemState;

        private BackgroundWorker _receiveWorker;
        private BackgroundWorker _readWorker;
        private BackgroundWorker _sendWorker;
        private State _state;
        /// <summary>
        /// Null means frames are sent and read as plaintext. For mobile peers it is set from the
        /// first received frame.
        /// </summary>
        internal AesSic AesSic = null;
        /// <summary>
        /// Raised by OnFault after the channel has closed; a plain Close does not raise it.
        /// </summary>
        internal Action SocketFaulted;

        /// <summary>
        /// Both intervals are in milliseconds: a heartbeat may go out every 10 s, and 30 s without
        /// a received frame faults the channel.
        /// </summary>
        private int _heartBeatInterval = 10000;
        private System.Timers.Timer _heartBeatTimer;
        private int _timerOutInterval = 30000;
        private System.Timers.Timer _timeOutTimer;
        private bool _isConnectionInitiator;
        /// <summary>
        /// Makes sure FirstPacketArrived is consulted for the first frame only.
        /// </summary>
        private bool firstPacket = true;

        public SocketChannel(TcpClient client, bool isConnectionInitiator)
        {
            this._tcpClient = client;
            this._isConnectionInitiator = isConnectionInitiator;
        }

        /// <summary>
        /// Runs on a thread-pool thread; a channel that is no longer Running ignores it.
        /// </summary>
        private void _timeOutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this._state == State.Running)
            {
                this.OnFault();
            }
        }

        /// <summary>
        /// A heartbeat is queued only when the send queue is empty, so no heartbeat is added while
        /// other packets are waiting to go out.
        /// </summary>
        private void _heartBeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!this._SendQueue.IsMessageQueueAvailable)
            {
                this.SendHeartBeat();
            }
        }

        /// <summary>
        /// Receives the raw bytes of the first frame and must return the cipher to use from then
        /// on, or null to fault the channel. With several subscribers only the last result counts.
        /// </summary>
        public event Func<byte[], AesSic> FirstPacketArrived;

        public bool IsAvailable
        {
            get {
                return this._state == State.Running;
            }
        }

        internal IPEndPoint RemoteEndPoint
        {
            get
            {
                return this._tcpClient?.Client?.RemoteEndPoint as IPEndPoint;
            }
        }

        internal IPEndPoint LocalEndPoint
        {
            get
            {
                return this._tcpClient?.Client?.LocalEndPoint as IPEndPoint;
            }
        }

        public void UnregisterAllHandlers()
        {
            messageHandlers.Clear();
            HandleDataMessage = null;
            HandleThumbnailMessage = null;
        }

        /// <summary>
        /// Replaces any handler already bound to the type, so each type has at most one string
        /// handler.
        /// </summary>
        public void RegisterHandler(MessageType type, Action<string> action)
        {
            if (!this.messageHandlers.ContainsKey(type))
            {
                this.messageHandlers.Add(type, action);
            }
            else
            {
                this.messageHandlers[type] = action;
            }
        }

        /// <summary>
        /// Only FileData and Thumbnail have data-message slots; any other type throws
        /// ArgumentException.
        /// </summary>
        public void RegisterHandler(MessageType type, Action<DataMessage> action)
        {
            if (type == MessageType.FileData)
            {
                HandleDataMessage = action;
            }
            else if (type == MessageType.Thumbnail)
            {
                HandleThumbnailMessage = action;
            }
            else
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Called by the send worker after each file chunk is written, with the chunk's file id and
        /// buffer length.
        /// </summary>
        public void RegisterItemTransferChanged(Action<string, int> action)
        {
            this.HandleItemTransferChanged = action;
        }

        /// <summary>
        /// Asked before each file chunk is sent; returning false for a file id discards that chunk
        /// unsent.
        /// </summary>
        public void RegisterPreCheckItemState(Func<string, bool> func)
        {
            this.PreCheckItemState = func;
        }

        /// <summary>
        /// Silently dropped unless the channel is Running. When the command queue is full, the
        /// caller's thread sleeps in 100 ms steps until there is room. The first command sent
        /// starts the heartbeat and timeout timers, which stay off until then.
        /// </summary>
        public void SendCommand(Message msg)
        {
            if (_state != State.Running) return;

            GeneralPacket packet = new GeneralPacket(msg);
            while (!this._SendQueue.Enqueue(packet))
            {
                Thread.Sleep(100);
            }

            this._sendSignal.Set();
            if (!_heartBeatTimer.Enabled)
            {
                _heartBeatTimer.Start();
                _timeOutTimer.Start();
            }
        }

        /// <summary>
        /// The header type is forced to Data so the packet goes into the data queue, which holds up
        /// to 5000 chunks. Unlike SendCommand, this does not start the timers.
        /// </summary>
        public void SendData(FileDataMessage msg)
        {
            if (_state != State.Running) return;

            DataPacket packet = new DataPacket(msg);
            packet.Header.PacketType = PacketType.Data;
            while (!this._SendQueue.Enqueue(packet))
            {
                Thread.Sleep(100);
            }

            this._sendSignal.Set();
        }


        /// <summary>
        /// Skips both the queue and the cipher and writes the plaintext frame synchronously on the
        /// caller's thread, even when the channel is not Running. A failed send faults the channel.
        /// </summary>
        public void SendPasswordCheckMessage(Message msg)
        {
            GeneralPacket packet = new GeneralPacket(msg);
            try
            {
                this._tcpClient.Client.Send(packet.ToBytes());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SendPasswordCheckMessage:Caught expected exception ");
                this.OnFault();
            }
        }

        /// <summary>
        /// If the command queue is full, the heartbeat is skipped rather than waited for.
        /// </summary>
        private void SendHeartBeat()
        {
            if (_state != State.Running) return;

            HeartbeatPacket packet = new HeartbeatPacket();
            if (_SendQueue.Enqueue(packet))
            {
                this._sendSignal.Set();
            }
        }

        /// <summary>
        /// The workers launch before the timers exist and before the state becomes Running. The
        /// timers are created stopped, and only SendCommand starts them.
        /// </summary>
        internal void Start()
        {
            this._receiveWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            this._receiveWorker.DoWork += this.HandleReceiveMsgProc;
            this._receiveWorker.RunWorkerAsync();

            this._readWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            this._readWorker.DoWork += this.ReceiveMessageProc;
            this._readWorker.RunWorkerAsync();

            this._sendWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            this._sendWorker.DoWork += this.SendMessageProc;
            this._sendWorker.RunWorkerAsync();

            _heartBeatTimer = new System.Timers.Timer(_heartBeatInterval);
            _heartBeatTimer.Elapsed += _heartBeatTimer_Elapsed;
            _heartBeatTimer.AutoReset = true;

            _timeOutTimer = new System.Timers.Timer(_timerOutInterval);
            _timeOutTimer.Elapsed += _timeOutTimer_Elapsed;
            _timeOutTimer.AutoReset = true;

            this._state = State.Running;
        }

        /// <summary>
        /// Acts only on a Running channel. Setting both events wakes workers blocked in WaitOne so
        /// they see the cancellation. Closing the client makes a read blocked in Receive return or
        /// throw, and the OnFault call that follows is ignored because the state is no longer
        /// Running.
        /// </summary>
        internal void Close()
        {
            if (this._state != State.Running) return;

            this._state = State.Closing;
            // Queued packets are discarded, not flushed.
            this._SendQueue.Clear();
            this._ReceivedQueue.Clear();
            this._readWorker.CancelAsync();
            this._sendWorker.CancelAsync();
            this._receiveWorker.CancelAsync();
            this._sendSignal.Set();
            this._receiveSignal.Set();
            _timeOutTimer?.Stop();
            _heartBeatTimer?.Stop();
            try
            {
                _tcpClient?.Close();
            }
            catch 
            {
               
            }
            this._state = State.Closed;
        }

        /// <summary>
        /// A file chunk may be discarded by PreCheckItemState before the send, and it is reported
        /// to HandleItemTransferChanged after the send. A failed send faults the channel and leaves
        /// the inner loop. The worker then waits on _sendSignal, which Close has already set, and
        /// exits on the pending cancellation.
        /// </summary>
        private void SendMessageProc(object sender, DoWorkEventArgs args)
        {
            var backgroundWorker = sender as BackgroundWorker;
            if (backgroundWorker == null) return;

            PacketBase uploadPacket = null;

            while (!backgroundWorker.CancellationPending)
            {
                while (this._SendQueue.IsMessageQueueAvailable && this._SendQueue.TryDequeue(out uploadPacket))
                {
                    try
                    {
                        if (uploadPacket.Header.PacketType == PacketType.Data && uploadPacket.Header.MsgType == MessageType.FileData)
                        {
                            FileDataMessage dataMsg = (FileDataMessage)((DataPacket)uploadPacket).Body;
                            //if item is delete or stop
                            if (PreCheckItemState != null && !this.PreCheckItemState(dataMsg.FileID))
                            {
                                continue;
                            }
                        }
                        // EncryptoPacket returns null on error; Send then throws, and the catch
                        // faults the channel.
                        this._tcpClient.Client.Send(this.EncryptoPacket(uploadPacket));
                     
                        if (uploadPacket.Header.PacketType == PacketType.Data && uploadPacket.Header.MsgType == MessageType.FileData)
                        {
                            FileDataMessage dataMsg = (FileDataMessage)((DataPacket)uploadPacket).Body;
                            HandleItemTransferChanged?.Invoke(dataMsg.FileID, dataMsg.BuffLength);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "SendMessageProc: Caught expected exception");
                        this.OnFault();
                        break;
                    }
                }

                // Waits until a producer or Close sets the event. An auto-reset event keeps one
                // pending set, so an enqueue that happens between draining and waiting is not
                // lost.
                this._sendSignal.WaitOne();
            }
        }

        /// <summary>
        /// Each frame is exactly PacketMaxLength bytes. A null read, a missing socket, a null
        /// cipher from FirstPacketArrived or any exception faults the channel and ends this worker.
        /// </summary>
        private void ReceiveMessageProc(object sender, DoWorkEventArgs args)
        {
            var backgroundWorker = sender as BackgroundWorker;
            if (backgroundWorker == null) return;
            
            while (!backgroundWorker.CancellationPending)
            {
                Thread.Sleep(1);

                // If this socket really has been invalidated, ...
                if (this._tcpClient == null || this._tcpClient.Client == null)
                {
                    Logger.Warn("ReceiveMessageProc: socket is null.");
                    this.OnFault();
                    return;
                }

                try
                {
                    var packetBytes = this.Receive(PacketBase.PacketMaxLength);

                    // The cipher returned here is also used to decrypt this same frame in
                    // HandleReceivedData.
                    if (this.FirstPacketArrived != null && packetBytes != null && firstPacket)
                    {
                        firstPacket = false;
                        var aesSic = this.FirstPacketArrived?.Invoke(packetBytes);
                        if (aesSic == null)
                        {
                            this.OnFault();
                            return;
                        }
                        AesSic = aesSic;
                    }

                    // Stop followed by Start restarts the 30-second countdown. The timer is only
                    // touched once SendCommand has enabled it.
                    if (_timeOutTimer != null && _timeOutTimer.Enabled)
                    {
                        _timeOutTimer.Stop();
                        _timeOutTimer.Start();
                    }

                    if (packetBytes == null)
                    {
                        this.OnFault();
                        return;
                    }

                    // With no cipher set, the frame is read as plaintext and only password-check
                    // messages get through.
                    if (AesSic == null)
                    {
                        HandlePasswordCheckData(packetBytes);
                        continue;
                    }

                    this.HandleReceivedData(packetBytes);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "ReceiveMessageProc: Caught expected exception");
                    this.OnFault();
                    return;
                }
            }
        }

        /// <summary>
        /// Handlers run one at a time on this worker, in queue order with commands first. An
        /// exception from a handler is logged and the loop goes on, so it does not fault the
        /// channel.
        /// </summary>
        private void HandleReceiveMsgProc(object sender, DoWorkEventArgs args)
        {
            var backgroundWorker = sender as BackgroundWorker;
            if (backgroundWorker == null) return;

            while (!backgroundWorker.CancellationPending)
            {
                PacketBase netMsg = null;
                while (this._ReceivedQueue.IsMessageQueueAvailable && this._ReceivedQueue.TryDequeue(out netMsg))
                {
                    try
                    {
                        if (netMsg.Header.PacketType == PacketType.General)
                        {
                            var netPkg = (GeneralPacket)netMsg;
                            string data = Encoding.UTF8.GetString(netPkg.Body);
                            if (this.messageHandlers.ContainsKey(netPkg.Header.MsgType))
                            {
                                this.messageHandlers[netPkg.Header.MsgType]?.Invoke(data);
                            }
                        }
                        else if (netMsg.Header.PacketType == PacketType.Data)
                        {
                            var netPkg = (DataPacket)netMsg;
                            if(netPkg.Body.MsgType == MessageType.FileData)
                            {
                                HandleDataMessage?.Invoke(netPkg.Body);
                            }
                            else if(netPkg.Body.MsgType == MessageType.Thumbnail)
                            {
                                HandleThumbnailMessage.Invoke(netPkg.Body);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "HandleReceiveMsgProc: Caught expected exception");
                    }
                }

                this._receiveSignal.WaitOne();
            }
        }

        /// <summary>
        /// Socket.Receive may return fewer bytes than requested, so this loops until the buffer is
        /// full. Example: for 1024 bytes, a first read of 600 makes the next call ask for 424 at
        /// offset 600. Null means the socket is gone, reported an error, or the peer closed with a
        /// zero-byte read. A SocketException on a socket that is still connected is logged and the
        /// read is retried.
        /// </summary>
        private byte[] Receive(int length)
        {
            if (length < 1)
            {
                return null;
            }

            var line = new byte[length];

            var read = 0;
            while (read < length)
            {
                // If this socket really has been invalidated, ...
                if (this._tcpClient.Client == null)
                {
                    Logger.Warn("Receive({0}): socket is null.", read);
                    return null;
                }

                SocketError err;
                try
                {
                    int received = this._tcpClient.Client.Receive(line, read, length - read, SocketFlags.None, out err);
                    read += received;

                    if (err != SocketError.Success)
                    {
                        Logger.Trace("Receive({0}): error: {1}", read, err);
                        return null;
                    }

                    if (received == 0)
                    {
                        Logger.Trace("Receive({0}): connection closed by remote.", read);
                        return null;
                    }
                }
                catch (SocketException ex)
                {
                    if (!this._tcpClient.Client.Connected)
                    {
                        Logger.Error(ex, string.Format("Recieve({0}): socket was disconnected.", read));
                        return null;
                    }

                    Logger.Trace("Receive({0}): socket.Available: {1}", read, this._tcpClient.Client.Available);
                }

                Thread.Sleep(1);
            }

            return line;
        }

        /// <summary>
        /// A frame that fails to decrypt is dropped. A heartbeat ends here, after it has already
        /// restarted the timeout. A data packet takes a fixed PacketBodyLength body after the
        /// header, and a general packet takes header.BodyLength bytes. When the receive queue is
        /// full, the read worker sleeps until there is room, so nothing more is read from the
        /// socket in the meantime.
        /// </summary>
        private void HandleReceivedData(byte[] bytes)
        {
            var dataBytes = this.DecryptoPacket(bytes);
            if (dataBytes == null)
            {
                return;
            }
            var header = PacketHeader.Parse(dataBytes);
            if (header.PacketType == PacketType.HeartBeat)
            {
                return;
            }
            else if (header.PacketType == PacketType.Data)
            {
                byte[] bytesDataBody = new byte[PacketBase.PacketBodyLength];
                Array.Copy(dataBytes, PacketHeader.Length, bytesDataBody, 0, PacketBase.PacketBodyLength);
                var dataPacket = DataPacket.FromBytes(header, bytesDataBody);
                while (!this._ReceivedQueue.Enqueue(dataPacket))
                {
                    Thread.Sleep(100);
                }
                this._receiveSignal.Set();
            }
            else
            {
                byte[] body = new byte[header.BodyLength];
                Array.Copy(dataBytes, PacketHeader.Length, body, 0, body.Length);
                var genPacket = GeneralPacket.FromBytes(header, body);
                while (!this._ReceivedQueue.Enqueue(genPacket))
                {
                    Thread.Sleep(100);
                }
                this._receiveSignal.Set();
            }
           
        }

        /// <summary>
        /// Non-general frames are ignored. General frames whose type is not a password-check type
        /// are logged and dropped.
        /// </summary>
        private void HandlePasswordCheckData(byte[] bytes)
        {
            var header = PacketHeader.Parse(bytes);
            if (header != null && header.PacketType == PacketType.General)
            {
                byte[] body = new byte[header.BodyLength];
                Array.Copy(bytes, PacketHeader.Length, body, 0, body.Length);
                var packet = GeneralPacket.FromBytes(header, body);
                if (!IsPasswordCheckMessage(packet.Header.MsgType))
                {
                    Logger.Warn("HandlePasswordCheckData: ignored message type {0} before key exchange.", packet.Header.MsgType);
                    return;
                }

                string data = Encoding.UTF8.GetString(packet.Body);
                if (this.messageHandlers.ContainsKey(packet.Header.MsgType))
                {
                    this.messageHandlers[packet.Header.MsgType]?.Invoke(data);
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
        /// Does nothing once the channel is Closing, Closed or Faulted, so a second call after the
        /// first has closed the channel neither closes it again nor raises SocketFaulted.
        /// </summary>
        private void OnFault()
        {
            if (this._state == State.Closing || this._state == State.Closed || this._state == State.Faulted)
            {
                return;
            }
            this.Close();
            this._state = State.Faulted;
            SocketFaulted?.Invoke();
        }

       

        /// <summary>
        /// Returns plaintext when no cipher is set, and null if serializing or encrypting throws.
        /// </summary>
        private byte[] EncryptoPacket(PacketBase packet)
        {
            try
            {
                if (AesSic == null)
                {
                    return packet.ToBytes();
                }
                return AesSic.Encrypt(packet.ToBytes());
            }
            catch (Exception)
            {
                return null; ;
            }
        }

        /// <summary>
        /// Returns the bytes unchanged when no cipher is set, and null if decryption throws.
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
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Idle is the default value until Start; Closing covers the span inside Close.
        /// </summary>
        private enum State
        {
            Idle,
            Running,
            Closing,
            Closed,
            Faulted,
        }
    }

}
