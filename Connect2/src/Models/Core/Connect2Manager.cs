/*
 * Manages connections to peer devices. The constructor builds a ChannelManager on a private
 * messenger, starts it listening, and subscribes to that messenger's "PeerRequested" token, so
 * incoming peer requests surface through the PeerRequested event. For an outgoing connection,
 * Initialize creates a CoreContext and Connect opens the channel and starts the password check on
 * it. Accept, Reject, CancelConnect, Disconnect and Unpair then send protocol commands over the
 * context's socket channel and move its ContextState, and the sync methods act only on connected
 * contexts. Close unsubscribes from the messenger and drops it.
 */
using System;
using System.Collections.Generic;

using Connect2.Models.Protocol;
using NLog;
using Connect2.Models.Channel;
using Connect2.Security;
using Connect2.Models.Channel.Cipher;
using Connect2.Util;
using Connect2.Foundation.Metrics;
using GalaSoft.MvvmLight.Messaging;

namespace Connect2.Models.Core
{
    public class Connect2Manager : ISharable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private Configuration config;
        private ChannelManager channelManager;
        private SecureManager secureManager;
        private LocalDevice localDevice;
        private ITrustDeviceCollection trustDeviceCollection;
        /// <summary>
        /// Raised by OnPeerRequested with the context delivered on the private messenger under the
        /// "PeerRequested" token.
        /// </summary>
        public event Action<CoreContext> PeerRequested;

        /// <summary>
        /// Private Messenger instance handed to the ChannelManager in the constructor, so the
        /// "PeerRequested" subscription below listens only to traffic on this instance.
        /// </summary>
        IMessenger _LocalMessenage = new Messenger();

        public Connect2Manager(SecureManager secureManager, LocalDevice localDevice, Configuration config, ITrustDeviceCollection trustDeviceCollection)
        {
            this.config = config;
            this.secureManager = secureManager;
            this.localDevice = localDevice;
            this.trustDeviceCollection = trustDeviceCollection;

            // The channel manager is created and starts listening before the message subscription
            // below is registered.
            this.channelManager = new ChannelManager(_LocalMessenage, this.secureManager);
            channelManager.StartListen();

            RegisterMessages();
            // CancelConnect runs this delegate through BeginInvoke, so cancel handling happens
            // asynchronously on another thread.
            CancelConnectAction = HandlerCancelConnect;
        }

        /// <summary>
        /// 初始化连接
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public CoreContext Initialize(Device device)
        {
            // Rejects a null device up front; the returned context always starts as the connection
            // initiator.
            if (device == null)
            {
                throw new ArgumentNullException();
            }

            CoreContext context = new CoreContext();
            context.TargetDevice = device;
            context.IsConnectionInitiator = true;
            return context;
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <param name="context">初始化后设备</param>
        /// <returns>
        /// true: the connection started to be initialized
        /// false: connetion initialization failed
        /// </returns>
        public bool Connect(CoreContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                // Order matters here: the channel is created, the context is registered as a
                // message processor, the socket starts, and only then does the password check
                // start sending over it.
                context.SocketChannel = channelManager.CreateChannel(context.TargetDevice, true);
                context.State = ContextState.SecureConnecting;
                context.IsConnectionInitiator = true;

                context.PasswordCheck = new PasswordCheck(context);
                ChannelManager.RegisterMessageProcessor(context);

                context.SocketChannel.Start();

                context.PasswordCheck.StartCheckPassword(localDevice.UserName, context.Password);

                return true;
            }
            catch (Exception)
            {
                // Any exception during setup is reported as false, and fields already assigned,
                // such as the SocketChannel or the SecureConnecting state, stay on the context.
                return false;
            }
        }

        /// <summary>
        /// 断开
        /// </summary>
        /// <param name="context">通讯上下文</param>
        public void Disconnect(CoreContext context)
        {
            // Only a connected context is told to disconnect; in any other state the call does
            // nothing and sends no message.
            if (context.State != ContextState.Connected)
            {
                return;
            }

            var msg = new DisconnectMessage() { ID = localDevice.ID };
            context.SocketChannel.SendCommand(msg);

            context.State = ContextState.Disconnected;
        }

        #region 取消请求

        private Action<CoreContext> CancelConnectAction;

        public void CancelConnect(CoreContext context)
        {
            // Returns at once; HandlerCancelConnect runs later on another thread, so the context
            // state may not be Canceled yet when this returns.
            CancelConnectAction.BeginInvoke(context, null, null);
        }

        private void HandlerCancelConnect(CoreContext context)
        {
            //Send Cancel to peer
            if (context.SocketChannel?.RemoteEndPoint == null) //peer not recognized
            {
                //Reject connection so socket is changed to restablish connection later
                channelManager.CancelConnect();
                // Once the state is Canceled here, neither branch below matches, so a peer with no
                // known endpoint gets no CancelMessage and no password-check cancel.
                context.State = ContextState.Canceled;
            }
            // Before the secure channel is up, cancelling stops the local password check; after it
            // is secured, the peer is sent a CancelMessage instead.
            if (context.State == ContextState.SecureConnecting || context.State == ContextState.SecuredVerifyFailed)
            {
                context.PasswordCheck.CancelCheck();
                context.State = ContextState.Canceled;
            }
            else if (context.State == ContextState.SecuredConnected)
            {
                var msg = new CancelMessage() { ID = localDevice.ID };
                context.SocketChannel.SendCommand(msg);
                context.State = ContextState.Canceled;
            }
        }
        #endregion



        /// <summary>
        /// 问候主机并建立连接
        /// </summary>
        /// <param name="context">通讯上下文</param>
        public void Accept(CoreContext context)
        {
            // Accepting an already connected context is a no-op, so repeated Accept calls send no
            // duplicate AcceptMessage.
            if (context.State == ContextState.Connected)
            {
                return;
            }

            var msg = new AcceptMessage() { ID = localDevice.ID, RunToken = localDevice.RunToken };
            context.SocketChannel.SendCommand(msg);

            // The reconnect check uses the context ID and the peer's RunToken; when it matches, a
            // ResumeMessage follows the AcceptMessage.
            var isReconnectedDevice = ContextCollection.Default.IsReconnectedDevice(context.ContextID, context.TargetDevice.RunToken);

            context.State = ContextState.Connected;

            if (isReconnectedDevice)
            {
                var resumeMsg = new ResumeMessage() { ID = localDevice.ID };
                context.SocketChannel.SendCommand(resumeMsg);
                
            }

            // Mobile peers are also added to the trusted-device collection and asked for their
            // phone information.
            if (context.TargetDevice.Type == DeviceType.Mobile)
            {
                trustDeviceCollection.Add(new TrustDevice()
                {
                    ID = context.TargetDevice.ID,
                    Name = context.TargetDevice.UserName
                });

                var phoneInfoMsg = new PhoneInfoMessage() { ID = localDevice.ID }; //requset phone info
                context.SocketChannel.SendCommand(phoneInfoMsg);
            }
        }

        public void Reject(CoreContext context)
        {
            if (context.State == ContextState.Connected)
            {
                return;
            }

            //Reject should always be local. Not teling peer
            if (context.State == ContextState.SecureConnecting || context.State == ContextState.Idle || context.State == ContextState.SecuredVerifyFailed)
            {
                // PasswordCheck may be null here, for example on an Idle context where Connect
                // never ran, so the null-conditional call is needed.
                context.PasswordCheck?.CancelCheck();
                context.State = ContextState.Canceled;
            }
            else if(context.State == ContextState.SecuredConnected)
            {
                // In the SecuredConnected state the peer is sent a RejectMessage, and the context
                // state is left unchanged.
                var msg = new RejectMessage() { ID = localDevice.ID };
                context.SocketChannel.SendCommand(msg);
            }

        }

        /// <summary>
        /// 解除配对
        /// </summary>
        /// <param name="context">通讯上下文</param>
        public void Unpair(CoreContext context)
        {
            // Only a connected peer is sent an UnpairMessage, but the trust entry is removed in
            // every case, including for a null context.
            if (context != null && context.State == ContextState.Connected)
            {
                var msg = new UnpairMessage() { ID = localDevice.ID };
                context.SocketChannel.SendCommand(msg);

                context.State = ContextState.Disconnected;
            }
            trustDeviceCollection.Remove(context?.TargetDevice?.ID);
        }

        public void StartAutoSync(CoreContext context, MetricManager.SyncType type)
        {
            if (context.State != ContextState.Connected)
            {
                return;
            }
            // Sync starts only on Ethernet or Wireless network types; connected contexts on any
            // other network type are ignored.
            if (context.NetworkType == NetworkType.Ethernet || context.NetworkType == NetworkType.Wireless)
            {
                context.StartSyncPhone(type);
            }
        }
        public void StopAutoSync(CoreContext context)
        {
            if (context.State != ContextState.Connected)
            {
                return;
            }
            context.CancelSyncPhone();
        }
        public void EnableAutoSync(CoreContext context)
        {
            if (context.State != ContextState.Connected)
            {
                return;
            }
            // Auto-enable reuses StartAutoSync with the Auto sync type, so the same network-type
            // filter applies.
            StartAutoSync(context, MetricManager.SyncType.Auto);
        }
        public void DisableAutoSync(CoreContext context)
        {
            var state = context.State;
        }

        public void Close()
        {
            UnregisterMessages();
            // After Close the messenger field is null, so a second Close would fail in
            // UnregisterMessages.
            _LocalMessenage = null;
        }

        private void RegisterMessages()
        {
            _LocalMessenage.Register<CoreContext>(this, "PeerRequested", OnPeerRequested);
        }
        private void UnregisterMessages()
        {
            _LocalMessenage.Unregister<CoreContext>(this, "PeerRequested", OnPeerRequested);
        }

        private void OnPeerRequested(CoreContext context)
        {
            this.PeerRequested?.Invoke(context);
        }

    }
}
