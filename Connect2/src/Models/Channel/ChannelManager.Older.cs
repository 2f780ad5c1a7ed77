/*
 * Sets up the TCP transport for device links. Two listeners accept incoming connections, one port
 * for desktop peers and one for mobile peers, while CreateChannel dials out to a device's address
 * on the port its type selects, retrying a few times. Each accepted socket becomes a SocketChannel
 * inside a CoreContext, gets its protocol handlers from RegisterMessageProcessor and is then
 * started. Mobile channels pick their cipher from the first packet, while desktop channels get
 * password-check handlers instead. StartListen must run before any incoming connection is
 * accepted.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Connect2.Foundation.Util;
using Connect2.Models.Core;
using Connect2.Security;
using Connect2.Models.Protocol;
using Connect2.Models.Channel.Cipher;
using NLog;
using GalaSoft.MvvmLight.Messaging;


namespace Connect2.Models.Channel
{
	internal class ChannelManager
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		// This is the port the server will be listening on.
		private const int DesktopChannelPort = 51689;
		/// <summary>
		/// Mobile peers use the next port, so a device's DeviceType alone decides which port
		/// CreateChannel dials.
		/// </summary>
		private const int MobileChannelPort = 51690;

		/// <summary>
		/// Both listeners bind on every local interface; if the constructor's creation throws, they
		/// stay null, Start fails in StartListen and OnFaulted runs.
		/// </summary>
		private readonly TcpListener desktopListener;
		private readonly TcpListener mobileListener;
		private IMessenger localMessenger;
		private SecureManager secureManager;

		/// <summary>
		/// Set by CancelConnect and checked before each attempt in CreateSocket; this class never
		/// resets it, so after a cancel later dials make no attempt.
		/// </summary>
		private bool isCancelConnect = false;

		public ChannelManager(IMessenger messenger, SecureManager secureManager)
		{
			localMessenger = messenger;
			this.secureManager = secureManager;
			try
			{
				desktopListener = new TcpListener(IPAddress.Any, DesktopChannelPort);
				mobileListener = new TcpListener(IPAddress.Any, MobileChannelPort);
			}
			catch (Exception e)
			{
				Logger.Error("create TcpListener error: " + e.ToString());
			}
		}

		/// <summary>
		/// Becomes Running once both listeners have started; the accept callbacks re-arm only while
		/// it is Running.
		/// </summary>
		public ChannelManagerState State { get; private set; }

		/// <summary>
		/// When the connect was cancelled before the first attempt or the last attempt timed out,
		/// the client handed to SocketChannel is null.
		/// </summary>
		public SocketChannel CreateChannel(Device device, bool isConnectionInitiator)
		{
			Conditions.CheckNotNull(device);
			var socket = CreateSocket(device.IPAddress, device.Type==DeviceType.Desktop ? DesktopChannelPort:MobileChannelPort);
			SocketChannel socketChannel = new SocketChannel(socket, isConnectionInitiator);
			return socketChannel;
		}

		/// <summary>
		/// Takes effect only between attempts: an attempt already waiting on its handle runs its
		/// wait out first.
		/// </summary>
		public void CancelConnect()
		{
			isCancelConnect = true;
		}

		/// <summary>
		/// Both listeners start before either accept is armed, and State is set before a callback
		/// can read it; any failure stops both through OnFaulted.
		/// </summary>
		public void StartListen()
		{
			try
			{
				desktopListener.Start();
				mobileListener.Start();

				State = ChannelManagerState.Running;
				desktopListener.BeginAcceptTcpClient(HandleDesktopChannelRequest, desktopListener);
				mobileListener.BeginAcceptTcpClient(HandleMobileChannelRequest, mobileListener);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Start: Caught unexpected exception.");

				OnFaulted();
			}
		}

		/// <summary>
		/// Errors from Stop are swallowed, so a listener that never started or was never created
		/// does not throw out of the fault path.
		/// </summary>
		private void OnFaulted()
		{
			try
			{
				desktopListener.Stop();
				mobileListener.Stop();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Makes up to three counted attempts, each waiting at most 5000 ms, so an unresponsive
		/// host costs about 15 seconds. A timeout closes and nulls the client and counts an
		/// attempt; a signalled handle ends the loop and returns that client.
		/// </summary>
		private TcpClient CreateSocket(string ipAddr, int port)
		{
			var i = 0;
			TcpClient tcpc = null;
			bool alreadyFound = false;
			while (i < 3 && !isCancelConnect)
			{
				IAsyncResult ar = null;
				try
				{
					// Each attempt starts from a fresh TcpClient, closing the one left by the
					// previous attempt.
					if (tcpc != null)
					{
						tcpc.Close();
					}
					tcpc = new TcpClient();
					ar = tcpc.BeginConnect(ipAddr, port, null, null);
					var success = ar.AsyncWaitHandle.WaitOne(5000);
					if (success)
					{
						Logger.Info("ConnectSocket: Connected!");
						break;
					}
					else
					{
						Logger.Warn("ConnectSocket: Timed out...");
						tcpc.Close();
						tcpc = null;
						++i;
					}
				}
				catch (SocketException se)
				{
					Logger.Warn("Connect: Caught SocketException: SocketErrorCode: {0}", se.SocketErrorCode);
					// NetworkUnreachable waits 5 seconds before counting the attempt; IsConnected
					// keeps the client and ends the loop; any other error counts an attempt and
					// retries after 100 ms.
					switch (se.SocketErrorCode)
					{
						case SocketError.NetworkUnreachable:
							System.Threading.Thread.Sleep(5000);
							++i;
							break;
						case SocketError.IsConnected:
							alreadyFound = true;
							break;
						default:
							++i;
							break;
					}
					if (alreadyFound)
					{
						break;
					}
					if (tcpc != null)
					{
						tcpc.Close();
					}
					System.Threading.Thread.Sleep(100);
				}
				finally
				{
					// The wait handle is closed on every path, including the break after a
					// successful wait.
					if (ar != null)
					{
						ar.AsyncWaitHandle.Close();
					}
				}
			}
			return tcpc;
		}

		/// <summary>
		/// Accept callback for the desktop port; it re-arms the accept first so further connections
		/// can be taken while this one is set up.
		/// </summary>
		private void HandleDesktopChannelRequest(IAsyncResult ar)
		{
			TcpClient client = this.desktopListener.EndAcceptTcpClient(ar);
			if (State == ChannelManagerState.Running)
			{
				desktopListener.BeginAcceptTcpClient(HandleDesktopChannelRequest, desktopListener);
			}
			SocketChannel socketChannel = new SocketChannel(client, false);
			CoreContext context = new CoreContext()
			{
				SocketChannel = socketChannel,
				IsConnectionInitiator = false
			};
			// Must exist before RegisterMessageProcessor, which registers PasswordCheck handlers
			// for Desktop targets.
			context.PasswordCheck = new PasswordCheck(context);
			context.RegisterMessenger(localMessenger);
			// Set before handler registration because RegisterMessageProcessor branches on its
			// Type.
			context.TargetDevice = new Device() { Type=DeviceType.Desktop };
			// register message processor
			RegisterMessageProcessor(context);
			// Started only after every handler is registered, so the first packet finds its
			// handler.
			context.SocketChannel.Start();
		}

		private void HandleMobileChannelRequest(IAsyncResult ar)
		{
			TcpClient client = this.mobileListener.EndAcceptTcpClient(ar);
			if (State == ChannelManagerState.Running)
			{
				mobileListener.BeginAcceptTcpClient(HandleMobileChannelRequest, mobileListener);
			}
			SocketChannel socketChannel = new SocketChannel(client, false);
			// Runs once, on the first frame read. The temporary key is tried first, then each
			// stored key; the first whose decryption parses as a PacketHeader becomes the channel
			// cipher. Returning null makes the channel fault. The trial decryption only tests the
			// key; the channel decrypts the frame again with the chosen cipher.
			socketChannel.FirstPacketArrived += (bytes) =>
			{
				var aes = new AesSic(secureManager.GetTempKey());
				var bs = aes.Decrypt(bytes);
				try
				{
					PacketHeader.Parse(bs);
					return aes;
				}
				catch
				{
					foreach (var key in secureManager.GetAllKeys())
					{
						aes = new AesSic(key);
						bs = aes.Decrypt(bytes);
						try
						{
							PacketHeader.Parse(bs);
							return aes;
						}
						catch
						{

						}
					}
				}
				return null;
			};

			CoreContext context = new CoreContext()
			{
				SocketChannel = socketChannel,
				IsConnectionInitiator = false
			};
			context.RegisterMessenger(localMessenger);
			context.TargetDevice = new Device() { Type = DeviceType.Mobile };
			// register message processor
			RegisterMessageProcessor(context);
			context.SocketChannel.Start();
		}

		/// <summary>
		/// Registration overwrites any earlier handler for the same type. TargetDevice must be set
		/// before the call, and for Desktop targets PasswordCheck must be non-null.
		/// </summary>
		public void RegisterMessageProcessor(CoreContext context)
		{
			context.SocketChannel.RegisterHandler(MessageType.Connect, context.ConnectMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.Accept, context.AcceptMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.Reject, context.RejectMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.Cancel, context.CancelMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.Disconnect, context.DisconnectMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.FileList, context.FileListMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.FileData, context.FileDataMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.FolderData, context.FolderDataMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.CancelTransfer, context.CancelTransferMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.TransferError, context.TransferErrorMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.TransferComplete, context.TransferCompleteMessageHandler);
			context.SocketChannel.RegisterHandler(MessageType.BrowseCountResult, context.BrowseCountResultHandler);
			context.SocketChannel.RegisterHandler(MessageType.BrowseItemsResult, context.BrowseItemsResultHandler);
			context.SocketChannel.RegisterHandler(MessageType.Thumbnail, context.ThumbnailMessagetHandler);
			context.SocketChannel.RegisterHandler(MessageType.Unpair, context.UnpairMessageHandler);

			// 不加密操作，这里加密字符不同
			if(context.TargetDevice.Type == DeviceType.Desktop)
            {
				// Only desktop channels get password-check handlers; on mobile channels those
				// messages find no handler and are dropped.
				context.SocketChannel.RegisterHandler(MessageType.PasswordCheckRequire, context.PasswordCheck.PasswordCheckRequireHandle);
				context.SocketChannel.RegisterHandler(MessageType.PasswordCheckCancel, context.PasswordCheck.PasswordCheckCancelHandle);
				context.SocketChannel.RegisterHandler(MessageType.PasswordCheckContent, context.PasswordCheck.PasswordCheckContentHandle);
				context.SocketChannel.RegisterHandler(MessageType.PasswordCheckOK, context.PasswordCheck.PasswordCheckOKHandle);
				context.SocketChannel.RegisterHandler(MessageType.PasswordCheckError, context.PasswordCheck.PasswordCheckErrorHandle);
			}
		}
	}
}
