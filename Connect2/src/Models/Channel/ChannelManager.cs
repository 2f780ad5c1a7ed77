/*
 * Accepts and opens TCP connections for the channel layer and ties each one to a CoreContext. Two
 * listeners take inbound connections, one for desktop peers and one for mobile peers. Each accept
 * callback re-arms itself, wraps the client in a SocketChannel, builds a non-initiating
 * CoreContext, binds the context's message handlers and starts the channel. Outbound connections
 * go through CreateChannel, which picks the port from the device type and retries the TCP connect.
 * Mobile channels settle their cipher from the first packet received. Desktop channels get a
 * password-check helper, whose messages travel unencrypted while no key is set.
 */
namespace Connect2.Models.Channel
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using GalaSoft.MvvmLight.Messaging;
    using NLog;
    using Connect2.Foundation.Util;
    using Connect2.Models.Core;
    using Connect2.Security;
    using Connect2.Models.Protocol;

    internal class ChannelManager
    {
        /// <summary>
        /// Inbound desktop peers connect here, and CreateChannel also dials this port when the
        /// target device is a desktop.
        /// </summary>
        private const int DesktopChannelPort = 51689;
        /// <summary>
        /// Inbound mobile peers connect here, and CreateChannel dials this port for every
        /// non-desktop device type.
        /// </summary>
        private const int MobileChannelPort = 51690;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly TcpListener desktopListener;
        private readonly TcpListener mobileListener;
        private IMessenger localMessenger;
        private SecureManager secureManager;
        /// <summary>
        /// Set by CancelConnect and reset at the start of every CreateSocket call. It is only
        /// checked between connect attempts, so it cannot cut short a 5-second wait already under
        /// way.
        /// </summary>
        private bool isCancelConnect;
        /// <summary>
        /// Creating a TcpListener does not bind its port; binding happens when StartListen calls
        /// Start.
        /// </summary>
        public ChannelManager(IMessenger messenger, SecureManager secureManager)
        {
            this.localMessenger = messenger;
            this.secureManager = secureManager;
            try
            {
                this.desktopListener = new TcpListener(IPAddress.Any, DesktopChannelPort);
                this.mobileListener = new TcpListener(IPAddress.Any, MobileChannelPort);
            }
            catch (Exception ex)
            {
                Logger.Error("create TcpListener error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Set to Running by StartListen; the accept callbacks issue the next accept only while it
        /// is Running.
        /// </summary>
        public ChannelManagerState State
        {
            get;
            private set;
        }

        /// <summary>
        /// Connects synchronously, so the caller blocks for up to three 5-second attempts, plus a
        /// 5-second pause for each attempt that finds the network unreachable. The channel is
        /// returned unstarted and with no handlers bound.
        /// </summary>
        public SocketChannel CreateChannel(Device device, bool isConnectionInitiator)
        {
            Conditions.CheckNotNull(device);
            return new SocketChannel(this.CreateSocket(device.IPAddress, device.Type == DeviceType.Desktop ? DesktopChannelPort : MobileChannelPort), isConnectionInitiator);
        }

        /// <summary>
        /// Takes effect only at the loop check of a CreateSocket already running; a call made
        /// before CreateSocket begins is undone by its reset.
        /// </summary>
        public void CancelConnect()
        {
            this.isCancelConnect = true;
        }

        /// <summary>
        /// Both listeners start before State becomes Running, and the accept callbacks check State
        /// before re-arming. A failure at any step is logged and both listeners are stopped through
        /// OnFaulted.
        /// </summary>
        public void StartListen()
        {
            try
            {
                this.desktopListener.Start();
                this.mobileListener.Start();
                this.State = ChannelManagerState.Running;

                // Each listener keeps one accept pending at a time; its callback issues the next
                // one.
                this.desktopListener.BeginAcceptTcpClient(this.HandleDesktopChannelRequest, this.desktopListener);
                this.mobileListener.BeginAcceptTcpClient(this.HandleMobileChannelRequest, this.mobileListener);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Start: Caught unexpected exception.");
                this.OnFaulted();
            }
        }

        /// <summary>
        /// Reached only from StartListen's catch. Errors from Stop are ignored.
        /// </summary>
        private void OnFaulted()
        {
            try
            {
                this.desktopListener.Stop();
                this.mobileListener.Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes up to three connect attempts, each with a 5-second wait on the async handle. A
        /// timeout or most socket errors count as one attempt. NetworkUnreachable also sleeps 5
        /// seconds before counting, and IsConnected ends the loop and keeps the current client.
        /// Example: a host that never answers gives three timeouts, about 15 seconds in all, and
        /// null is returned.
        /// </summary>
        private TcpClient CreateSocket(string ipAddr, int port)
        {
            int retryNum = 0;
            TcpClient client = null;
            bool exitFlag = false;
            this.isCancelConnect = false;
            while (retryNum < 3 && !this.isCancelConnect)
            {
                IAsyncResult result = null;
                try
                {
                    // Each attempt uses a new TcpClient, and the one from the previous attempt is
                    // closed first.
                    if (client != null)
                    {
                        client.Close();
                    }

                    client = new TcpClient();
                    result = client.BeginConnect(ipAddr, port, null, null);

                    // If the 5-second wait lapses, the pending connect is abandoned by closing the
                    // client, and the attempt counts as a retry.
                    if (result.AsyncWaitHandle.WaitOne(5000))
                    {
                        // connection succeeded, or EndConnect throws the SocketException of a refused one.
                        client.EndConnect(result);
                        Logger.Info("ConnectSocket: Connected!");
                        break;
                    }
                    else
                    {
                        Logger.Warn("ConnectSocket: Timed out...");
                        client.Close();
                        client = null;


                        retryNum++;
                        continue;
                    }
                }
                catch (SocketException ex)
                {
                    Logger.Warn("Connect: Caught SocketException: SocketErrorCode: {0}", ex.SocketErrorCode);
                    // NetworkUnreachable waits 5 seconds before the attempt is counted.
                    // IsConnected means the socket is already connected, so the loop ends and that
                    // client is returned.
                    switch(ex.SocketErrorCode)
                    {
                        case SocketError.NetworkUnreachable:
                            System.Threading.Thread.Sleep(5000);
                            retryNum++;
                            break;
                        case SocketError.IsConnected:
                            exitFlag = true;
                            break;
                        default:
                            retryNum++;
                            break;
                    }

                    if (exitFlag)
                    {
                        break;
                    }

                    if (client != null)
                    {
                        client.Close();
                    }
                    // Short pause before the next attempt after any other socket error.
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
                finally
                {
                    // The finally block runs on break and continue too, so the wait handle of
                    // every attempt gets closed.
                    if (result != null)
                    {
                        result.AsyncWaitHandle.Close();
                    }
                }
            }

            return client;
        }

        /// <summary>
        /// Runs on an I/O completion thread for each accepted desktop connection. The next accept
        /// is issued before this channel is set up, so further peers can connect while this one is
        /// prepared.
        /// </summary>
        private void HandleDesktopChannelRequest(IAsyncResult ar)
        {
            TcpClient client = this.desktopListener.EndAcceptTcpClient(ar);
            
            if (this.State == ChannelManagerState.Running)
            {
                this.desktopListener.BeginAcceptTcpClient(this.HandleDesktopChannelRequest, this.desktopListener);
            }

            var channel = new SocketChannel(client, false);
            CoreContext context = new CoreContext { SocketChannel = channel, IsConnectionInitiator = false };
            // PasswordCheck must exist before RegisterMessageProcessor runs, because that method
            // binds its handlers for desktop targets.
            context.PasswordCheck = new Cipher.PasswordCheck(context);
            context.RegisterMessenger(this.localMessenger);

            // TargetDevice is set before registration because RegisterMessageProcessor reads its
            // Type.
            context.TargetDevice = new Device { Type = DeviceType.Desktop };
            RegisterMessageProcessor(context);
            // Start comes last, so no packet is dispatched before the handlers are in place.
            context.SocketChannel.Start();
           
        }

        /// <summary>
        /// Unlike the desktop path, this creates no PasswordCheck; the channel resolves its cipher
        /// from the first packet through FirstPacketArrived.
        /// </summary>
        private void HandleMobileChannelRequest(IAsyncResult ar)
        {
            TcpClient client = this.mobileListener.EndAcceptTcpClient(ar);
          
            if (this.State == ChannelManagerState.Running)
            {
                this.mobileListener.BeginAcceptTcpClient(this.HandleMobileChannelRequest, this.mobileListener);
            }

            var channel = new SocketChannel(client, false);
            // Given the raw first packet, returns the AES-SIC instance whose decryption gives a
            // header that PacketHeader.Parse accepts. The temporary key is tried first, then each
            // stored key in order. An exception from Parse marks a wrong key, and returning null
            // makes the channel fault.
            channel.FirstPacketArrived += bytes =>
            {
                AesSic sec = null;
                byte[] bytesDec = null;
               
                try
                {
                    sec = new AesSic(this.secureManager.GetTempKey());
                    bytesDec = sec.Decrypt(bytes);
                    PacketHeader.Parse(bytesDec);
                    return sec;
                }
                catch
                {
                }
                var secureKeys = this.secureManager.GetAllKeys();
                foreach(var key in secureKeys)
                {
                   
                    sec = new AesSic(key);
                    bytesDec = sec.Decrypt(bytes);
                    try
                    {
                        PacketHeader.Parse(bytesDec);
                        return sec;
                    }
                    catch
                    {
                    }
                }
                return null;
            };
            CoreContext context = new CoreContext { SocketChannel = channel, IsConnectionInitiator = false };
            context.RegisterMessenger(this.localMessenger);


            context.TargetDevice = new Device { Type = DeviceType.Mobile };
            RegisterMessageProcessor(context);
            context.SocketChannel.Start();
         
        }

        /// <summary>
        /// Clears the string handlers and the FileData and Thumbnail callbacks; the
        /// transfer-progress and pre-check callbacks stay in place.
        /// </summary>
        public static void UnRegisterMessageProcessor(CoreContext context)
        {
            context.SocketChannel.UnregisterAllHandlers();
        }

        /// <summary>
        /// Binds each of the context's handlers to its channel, replacing any handler already bound
        /// for the same type. The password-check types are bound only for desktop targets, so
        /// TargetDevice, and for desktops also PasswordCheck, must be set first.
        /// </summary>
        public static void RegisterMessageProcessor(CoreContext context)
        {
            context.SocketChannel.RegisterHandler(MessageType.Connect, context.ConnectMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Accept, context.AcceptMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Reject, context.RejectMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Cancel, context.CancelMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Disconnect, context.DisconnectMessageHandler);

            context.SocketChannel.RegisterHandler(MessageType.FileList, context.FileListMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.FileData, context.receiveManager.FileDataHandler);
            context.SocketChannel.RegisterHandler(MessageType.Resume, context.ResumeMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.ResumeList, context.ResumeListMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.FolderData, context.FolderDataMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.CancelTransfer, context.CancelTransferMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.TransferError, context.TransferErrorMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.TransferComplete, context.TransferCompleteMessageHandler);

            context.SocketChannel.RegisterHandler(MessageType.BrowseCountResult, context.BrowseCountResultHandler);
            context.SocketChannel.RegisterHandler(MessageType.BrowseItemsResult, context.BrowseItemsResultHandler);
            context.SocketChannel.RegisterHandler(MessageType.Thumbnail, context.ThumbnailMessagetHandler);
            context.SocketChannel.RegisterHandler(MessageType.Unpair, context.UnpairMessageHandler);

            context.SocketChannel.RegisterHandler(MessageType.PhoneInfo, context.PhoneInfoMessageHandler);
            if (context.TargetDevice.Type == DeviceType.Desktop)
            {
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckRequire, context.PasswordCheck.PasswordCheckRequireHandle);
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckCancel, context.PasswordCheck.PasswordCheckCancelHandle);
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckContent, context.PasswordCheck.PasswordCheckContentHandle);
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckOK, context.PasswordCheck.PasswordCheckOKHandle);
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckError, context.PasswordCheck.PasswordCheckErrorHandle);
            }
        }
    }
}
