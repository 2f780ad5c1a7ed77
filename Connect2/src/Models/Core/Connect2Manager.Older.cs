/*
 * Coordinates a connection to a peer device over a channel from ChannelManager, moving a
 * CoreContext through ContextState values. A caller builds a context with Initialize and opens it
 * with Connect, which starts a password check. The caller then settles or ends it with Accept,
 * Reject, CancelConnect, Disconnect or Unpair, each of which sends a protocol message carrying the
 * local device ID when the state allows. Accepted contexts are stored in the shared
 * ContextCollection, and accepted mobile devices are added to the trust list. Incoming peer
 * requests arrive over a private messenger and are raised as the PeerRequested event.
 */
namespace Connect2.Models.Core
{
    using System;
    using Connect2.Models.Channel;
    using Connect2.Models.Protocol;
    using Connect2.Security;
    using CommonServiceLocator;
    using NLog;

    public class Connect2Manager : ISharable
    {
        /// <summary>
        /// Raised with the remote peer's context whenever the private messenger delivers a
        /// CoreContext under the "PeerRequested" token.
        /// </summary>
        public event Action<CoreContext> PeerRequested;

        private Connect2.Util.Configuration config;

        private ChannelManager channelManager;

        private SecureManager secureManager;

        private LocalDevice localDevice;

        private ITrustDeviceCollection trustDeviceCollection;

        /// <summary>
        /// Messenger shared only with the channel manager; Close unregisters the handler and then
        /// sets it to null.
        /// </summary>
        private GalaSoft.MvvmLight.Messaging.IMessenger _LocalMessenage = new GalaSoft.MvvmLight.Messaging.Messenger();

        public Connect2Manager(SecureManager secureManager, LocalDevice localDevice, Connect2.Util.Configuration config, ITrustDeviceCollection trustDeviceCollection)
        {
            this.config = config;
            this.secureManager = secureManager;
            this.localDevice = localDevice;
            this.trustDeviceCollection = trustDeviceCollection;
            // The channel manager gets this same messenger, and it starts listening before the
            // PeerRequested handler is registered.
            this.channelManager = new ChannelManager(this._LocalMessenage, this.secureManager);
            this.channelManager.StartListen();
            RegisterMessages();
        }

        /// <summary>
        /// Only builds the context for an outgoing connection; nothing is opened until Connect
        /// receives it.
        /// </summary>
        public CoreContext Initialize(Device device)
        {
            if (device == null)
            {
                throw new ArgumentNullException();
            }

            return new CoreContext()
            {
                TargetDevice = device,
                IsConnectionInitiator = true
            };
        }

        public bool Connect(CoreContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException();
            }

            // Order matters: the context is registered with the channel manager before its channel
            // starts, and the password check with the local user name and context.Password begins
            // only after the start. Any exception becomes false, and any fields already set on the
            // context stay set.
            try
            {
                context.SocketChannel = channelManager.CreateChannel(context.TargetDevice, true);
                context.State = ContextState.SecureConnecting;
                context.IsConnectionInitiator = true;
                context.PasswordCheck = new Connect2.Models.Channel.Cipher.PasswordCheck(context);
                channelManager.RegisterMessageProcessor(context);
                context.SocketChannel.Start();

                context.PasswordCheck.StartCheckPassword(this.localDevice.UserName, context.Password);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Disconnect(CoreContext context)
        {
            if (context.State == ContextState.Connected)
            {
                DisconnectMessage command = new DisconnectMessage()
                {
                    ID = this.localDevice.ID
                };

                context.SocketChannel.SendCommand(command);

                context.State = ContextState.Disconnected;
            }
        }

        public void CancelConnect(CoreContext context)
        {
            // With no remote end point yet, the pending connect is cancelled and the state becomes
            // Canceled, so neither later check matches.
            if (context.SocketChannel?.RemoteEndPoint == null)
            {
                channelManager.CancelConnect();
                context.State = ContextState.Canceled;
            }

            // During or after a failed password check, only the local check is stopped and nothing
            // is sent to the peer.
            if (context.State == ContextState.SecureConnecting || context.State == ContextState.SecuredVerifyFailed)
            {
                context.PasswordCheck.CancelCheck();
                context.State = ContextState.Canceled;
            }

            // The peer is told with a CancelMessage only once the connection is secured.
            if (context.State == ContextState.SecuredConnected)
            {
                CancelMessage command = new CancelMessage()
                {
                    ID = this.localDevice.ID
                };

                context.SocketChannel.SendCommand(command);
                context.State = ContextState.Canceled;
            }
        }

        public void Accept(CoreContext context)
        {
            // Accepting an already connected context does nothing, so it is not re-sent or
            // re-added.
            if (context.State == ContextState.Connected)
            {
                return;
            }

            AcceptMessage command = new AcceptMessage()
            {
                ID = this.localDevice.ID
            };

            context.SocketChannel.SendCommand(command);
            ContextCollection.Default.Add(context);
            context.State = ContextState.Connected;

            // Only mobile peers are remembered as trusted, stored by device ID with the peer's
            // user name as the name.
            if (context.TargetDevice.Type == DeviceType.Mobile)
            {
                trustDeviceCollection.Add(new TrustDevice()
                {
                    ID = context.TargetDevice.ID,
                    Name = context.TargetDevice.UserName
                });
            }
        }

        public void Reject(CoreContext context)
        {
            if (context.State == ContextState.Connected)
            {
                return;
            }

            // Before the password check settles, rejecting just stops the check; once secured, a
            // RejectMessage is sent and the state is left unchanged.
            if (context.State == ContextState.SecureConnecting || context.State == ContextState.SecuredVerifyFailed)
            {
                context.PasswordCheck?.CancelCheck();
                context.State = ContextState.Canceled;

                return;
            }
            else if (context.State == ContextState.SecuredConnected)
            {
                RejectMessage command = new RejectMessage()
                {
                    ID = this.localDevice.ID
                };

                context.SocketChannel.SendCommand(command);
            }
        }

        public void Unpair(CoreContext context)
        {
            // The message goes only to a connected peer, but the trust entry is removed in every
            // case, with a null ID when the context or its device is null.
            if (context != null && context.State == ContextState.Connected)
            {
                context.SocketChannel.SendCommand(new UnpairMessage() { ID = this.localDevice.ID });
                context.State = ContextState.Disconnected;
            }

            this.trustDeviceCollection.Remove(context?.TargetDevice?.ID);
        }

        public void Close()
        {
            UnregisterMessages();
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
            PeerRequested?.Invoke(context);
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
