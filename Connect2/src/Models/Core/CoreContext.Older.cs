/*
 * Manages one peer connection: its connection state, the password handshake, file transfers in
 * both directions and browsing of a phone's media. A BackgroundWorker started in the constructor
 * drains SendFileList, streaming each Pending item over the SocketChannel. Message handlers, fed
 * JSON or DataMessage objects, update ReceiveFileList, SendFileList and State. Both lists are
 * shared between the worker, thread-pool work items and the handlers, and every single-item search
 * on them takes the lock l. PasswordCheck and SocketChannel must be assigned before the handshake
 * and transfer methods are used, because their setters wire up the callbacks those methods depend
 * on.
 */
using System.IO;
using System.ServiceModel;

using Newtonsoft.Json;
using NLog;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using Connect2.Util;
using Connect2.Security;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Channel;
using Connect2.Models.Channel.Cipher;
using Connect2.Models.Discovery;
using Connect2.Models.Protocol;

using System;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Collections.Generic;

using System.ComponentModel;

using GalaSoft.MvvmLight.Command;

using CommonServiceLocator;

namespace Connect2.Models.Core
{
    /// <summary>
    /// Derives from ObservableObject, so Set and RaisePropertyChanged notify bindings of State,
    /// Password and TransferState.
    /// </summary>
    public class CoreContext : ObservableObject
    {
        #region Event Declaration

        /// <summary>
        /// Raised once every batch of an announced file list has arrived; it receives a copy of
        /// SessionFileList, which is cleared right after.
        /// </summary>
        public event Action<CoreContext, List<ItemInfoBase>> FileListReceived;
        /// <summary>
        /// Raised with the browse type, path and count taken from a BrowseCountResultMessage.
        /// </summary>
        public event Action<BrowseType, string, int> PhoneItemsCountReceived;
        /// <summary>
        /// Raised with the type, path, start index and built items of a BrowseItemsResultMessage;
        /// thumbnails may still be arriving for some of those items.
        /// </summary>
        public event Action<BrowseType, string, int, List<PhoneItemInfo>> PhoneItemsReceived;

        #endregion

        #region Member Declaration

        /// <summary>
        /// Optional: when it is null, PeerRequested notifications are skipped, because every send
        /// through it uses the null-conditional operator.
        /// </summary>
        private IMessenger _LocalMessenger;

        private PasswordCheck _PasswordCheck;
        private SocketChannel _SocketChannel;

        /// <summary>
        /// Backing field for State; it is written only through the State setter, so
        /// ContextCollection membership follows every change.
        /// </summary>
        private ContextState state;
        /// <summary>
        /// Timestamp shared by every item of one incoming file-list announcement; it is refreshed
        /// only when SessionFileList is empty.
        /// </summary>
        private DateTime currentDateTime;

        /// <summary>
        /// Runs SendFileProc for the lifetime of the context; it supports cancellation, which the
        /// loop checks between items.
        /// </summary>
        private BackgroundWorker _sendWorker;

        #endregion

        #region Property Declaration

        /// <summary>
        /// A null assignment is ignored and keeps the previous instance. Each non-null assignment
        /// subscribes OnPasswordCheckStateChanged, so the Password setter and the handshake states
        /// depend on this being set first.
        /// </summary>
        public PasswordCheck PasswordCheck
        {
            get
            {
                return _PasswordCheck;
            }
            set
            {
                if (value != null)
                {
                    _PasswordCheck = value;
                    _PasswordCheck.PasswordCheckStateChanged += OnPasswordCheckStateChanged;
                }
            }
        }
        public Device TargetDevice { get; internal set; }

        /// <summary>
        /// There is no null check, so assigning null throws at the event subscription. The two
        /// registered callbacks let the channel add sent byte counts to a send item and ask whether
        /// a send item is still Transfering.
        /// </summary>
        public SocketChannel SocketChannel
        {
            get
            {
                return _SocketChannel;
            }
            set
            {
                _SocketChannel = value;
                _SocketChannel.SocketFaulted += OnSocketFaulted;
                _SocketChannel.RegisterItemTransferChanged(NotifyItemTransferChanged);
                _SocketChannel.RegisterPreCheckItemState(PreCheckItemState);
            }
        }

        /// <summary>
        /// Items this side sends; the worker picks its next item from here, and the peer's replies
        /// about our sends are matched here by FileId.
        /// </summary>
        public List<ItemInfoBase> SendFileList { get; } = new List<ItemInfoBase>();
        /// <summary>
        /// Items arriving from the peer, added by FileListMessageHandler and Pull; data, folder,
        /// cancel and error messages look here first.
        /// </summary>
        public List<ItemInfoBase> ReceiveFileList { get; } = new List<ItemInfoBase>();
        /// <summary>
        /// The switch runs on every assignment, even when Set reports no change, so assigning
        /// Connected twice calls Add twice. Connected joins ContextCollection.Default and the
        /// listed failure or reconnecting states leave it. Any other state, such as
        /// SecureConnecting or SecuredConnected, keeps the current membership.
        /// </summary>
        public ContextState State
        {
            get
            {
                return state;
            }
            set
            {
                Set(ref state, value);
                switch (state)
                {
                    case ContextState.Connected:
                        ContextCollection.Default.Add(this);
                        break;
                    case ContextState.SecuredVerifyFailed:
                    case ContextState.LosingConnection:
                    case ContextState.Disconnected:
                    case ContextState.Rejected:
                    case ContextState.Canceled:
                    case ContextState.Failed:
                    case ContextState.Connecting:
                        ContextCollection.Default.Remove(this);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// The checks run in order: all Idle (which includes both lists being empty), then any
        /// Error, then all Completed or Cancel, else Transfering. For example, one item Completed
        /// and one Pending gives Transfering, while one Completed and one Cancel gives Complete.
        /// The value is computed on each read without the lock.
        /// </summary>
        public ContextTransferState TransferState
        {
            get
            {
                if (ReceiveFileList.All(item => item.State == ItemInfoState.Idle) && SendFileList.All(item => item.State == ItemInfoState.Idle))
                {
                    return ContextTransferState.Idle;
                }

                if (ReceiveFileList.Any(item => item.State == ItemInfoState.Error) || SendFileList.Any(item => item.State == ItemInfoState.Error))
                {
                    return ContextTransferState.Error;
                }

                if (ReceiveFileList.All(item => item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel) 
                    && SendFileList.All(item => item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel))
                {
                    return ContextTransferState.Complete;
                }

                return ContextTransferState.Transfering;
            }
        }
        #endregion

        #region Fields

        private string password = string.Empty;
        /// <summary>
        /// Resolved from the service locator when the context is built; its ID stamps every
        /// outgoing message.
        /// </summary>
        public LocalDevice localDevice = ServiceLocator.Current.GetInstance<LocalDevice>();
        /// <summary>
        /// Phone items waiting for a thumbnail, keyed by MediaStoreId; an entry is removed once its
        /// thumbnail file is written.
        /// </summary>
        IDictionary<string,PhoneItemInfo> phoneItemInfoDir = new Dictionary<string,PhoneItemInfo>();

        /// <summary>
        /// Collects incoming file-list batches until their count reaches the TotalFileCounts the
        /// peer announced.
        /// </summary>
        private IList<ItemInfoBase> SessionFileList = new List<ItemInfoBase>();
        /// <summary>
        /// Receivers for files inside an incoming directory. The key is the parent's FileId plus
        /// the relative path plus the file name, so all chunks of one child reuse the same
        /// FileItem.
        /// </summary>
        private Dictionary<string, FileItem> _DictionaryChildren = new Dictionary<string, FileItem>();

        private Configuration config = ServiceLocator.Current.GetInstance<Configuration>();

        private ITrustDeviceCollection trustDeviceCollection = ServiceLocator.Current.GetInstance<ITrustDeviceCollection>();

        /// <summary>
        /// Wakes the send worker. An AutoResetEvent keeps a Set that arrives while the worker is
        /// busy, so the next WaitOne returns at once and no added batch is missed.
        /// </summary>
        private readonly AutoResetEvent _sendSignal = new AutoResetEvent(false);

        /// <summary>
        /// Lock for searches and appends on the send and receive lists.
        /// </summary>
        private object l = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// The worker starts here, so it is already waiting on _sendSignal before any item is
        /// queued.
        /// </summary>
        public CoreContext()
        {
            _sendWorker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true
            };
            _sendWorker.DoWork += SendFileProc;
            _sendWorker.RunWorkerAsync();
        }

        #endregion

        /// <summary>
        /// Null until TargetDevice is set; the incoming handlers compare each message's ID against
        /// it.
        /// </summary>
        public string ContextID => TargetDevice?.ID;

        /// <summary>
        /// Set returns true only when the value changes, so assigning the same password again
        /// starts nothing. Only the side that did not initiate the connection starts verification,
        /// and an empty value, such as the reset on VerifyFail, never does.
        /// </summary>
        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                if (Set(ref password, value))
                {
                    if (!IsConnectionInitiator && !string.IsNullOrEmpty(Password))
                    {
                        State = ContextState.SecureConnecting;
                        PasswordCheck.StartCheckPassword(localDevice.UserName, password);
                    }
                }
            }
        }
        /// <summary>
        /// Decides which side sends ConnectMessage after verification and which state a cancelled
        /// password check ends in.
        /// </summary>
        public bool IsConnectionInitiator { get; set; }

        public void RegisterMessenger(IMessenger messenger)
        {
            _LocalMessenger = messenger;
        }

        /// <summary>
        /// The request is dropped without notice unless State is Connected. AddSendItems runs only
        /// after every list message has been handed to the channel, so the worker never picks an
        /// item whose list message has not gone out. A null result from the splitter leaves
        /// SendFileList unchanged.
        /// </summary>
        public void Send(IEnumerable<ItemInfoBase> items)
        {
            if (State != ContextState.Connected)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                List<Message> msgs = (new FileListSplitHelper(localDevice.ID, items)).GetAllFileListMessage();
                if (msgs != null)
                {
                    // Send all file list message
                    msgs.ForEach(msg =>
                    {
                        SocketChannel.SendCommand(msg);
                    });

                    AddSendItems(items);
                    UpdateTransferState();
                }
            });
        }

        public void Pull(IEnumerable<ItemInfoBase> items, BrowseType type, string path)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                // The Select sets IsReceived as AddRange enumerates, so each item is flagged
                // before it enters the list that incoming data is matched against.
                ReceiveFileList.AddRange(items.Select(o => { o.IsReceived = true; return o; }));

                // Ids go out in batches of 20: 45 items give offsets 0, 20 and 40, which makes
                // three messages of 20, 20 and 5 ids. Because the loop is do-while, an empty item
                // set still sends one PullMessage with an empty list.
                var MaxPullPerMessage = 20;
                var max = items.Count();
                var offset = 0;
                do
                {
                    // Non-file browse types name items by MediaStoreId. Files are named by path,
                    // joined to the browse path when one is given: path "DCIM" and name "a.jpg"
                    // give "DCIM\a.jpg" on Windows.
                    var idLists = items.Skip(offset).Take(MaxPullPerMessage).Select(o => (type != BrowseType.Files ? o.MediaStoreId : (!string.IsNullOrEmpty(path) ? Path.Combine(path, o.Name) : o.Name))).ToList();
                    var pullMsg = new PullMessage(localDevice.ID, type, idLists, false);
                    SocketChannel.SendCommand(pullMsg);
                    offset += MaxPullPerMessage;
                } while (offset < max);
            });
        }

        /// <summary>
        /// Only Pending or Transfering items are cancelled, and any other item is left alone.
        /// Setting Cancel makes the chunk loop in SendFile stop after its current chunk, because
        /// that loop checks for Transfering before each chunk.
        /// </summary>
        public void Cancel(ItemInfoBase item)
        {
            if (item != null && (item.State == ItemInfoState.Pending || item.State == ItemInfoState.Transfering))
            {
                item.State = ItemInfoState.Cancel;
                var msg = new CancelTransferMessage(item.FileId, localDevice.ID);

                // Cancel file transfer operation
                var sendItem = GetSendItem(item.FileId);
                // The cancel message and the state refresh happen only when the FileId is found.
                // GetSendItem searches SendFileList first and ReceiveFileList second.
                if (sendItem != null)
                {
                    sendItem.State = ItemInfoState.Cancel;
                    // Send cancel message
                    SocketChannel.SendCommand(msg);
                    UpdateTransferState();
                }
            }
        }

        /// <summary>
        /// Each item goes through Cancel, so items that are not eligible are skipped one by one.
        /// </summary>
        public void CancelRange(IEnumerable<ItemInfoBase> items) 
        {
            foreach (var item in items)
            {
                Cancel(item);
            }
        }

        /// <summary>
        /// Browse requests carry only the local ID beside their parameters; the replies arrive at
        /// BrowseCountResultHandler and BrowseItemsResultHandler.
        /// </summary>
        public void GetPhoneItemsCount(BrowseType type, string path)
        {
            SocketChannel.SendCommand(new BrowseCountMessage(type,path) { ID = localDevice.ID });
        }

        public void GetPhoneItems(BrowseType type, int index, int size, string path)
        {
            SocketChannel.SendCommand(new BrowseItemsMessage(type, index, size, path) { ID = localDevice.ID });
        }

        /// <summary>
        /// TransferState has no backing field, so raising this notification makes bindings re-read
        /// the computed value.
        /// </summary>
        private void UpdateTransferState()
        {
            RaisePropertyChanged("TransferState");
        }

        #region SendWorker
        /// <summary>
        /// Takes the first Pending send item under the lock and sends it outside the lock, so other
        /// threads can keep adding or looking up items meanwhile. It loops at once to look for the
        /// next item and blocks on _sendSignal only when none is Pending. An exception from one
        /// item marks that item Error and tells the peer, and the loop then goes on. Cancellation
        /// is seen only between items or after a wake-up.
        /// </summary>
        private void SendFileProc(object sender, DoWorkEventArgs args)
        {
            var worker = sender as BackgroundWorker;
            if (worker == null)
            {
                return;
            }

            // send worker exit condition
            while (!worker.CancellationPending)
            {
                // Pick one item to send
                ItemInfoBase item = null;
                lock (l)
                {
                    item = SendFileList.FirstOrDefault(o => o.State == ItemInfoState.Pending);
                }
                if (item != null)
                {
                    try
                    {
                        switch (item.Type)
                        {
                            case ItemInfoType.File:
                                SendFile((FileItem)item);
                                break;
                            case ItemInfoType.Directory:
                                SendDirectory((DirectoryItem)item, true);
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        HandleItemTransferError(item);
                        // continue to send next item in send list
                    }
                    continue;
                }

                _sendSignal.WaitOne();
            }
        }

        /// <summary>
        /// The offset argument only seeds the byte counter; the read position and each message's
        /// Offset come from item.Read. The method returns early while there is no target device.
        /// </summary>
        private void SendFile(FileItem item, long offset = 0)
        {
            if (ContextID == null)
            {
                return;
            }

            item.OpenRead();

            // A zero-length file sends a single message whose BuffLength and FileLength are 0, and
            // only while the item is Transfering.
            if (item.Length == 0)
            {
                if (item.State == ItemInfoState.Transfering)
                {
                    var dataMsg = new FileDataMessage(localDevice.ID, item.FileId, item.RelativePath, item.Name);
                    var buff = new byte[dataMsg.DataLength];

                    dataMsg.Offset = 0;
                    dataMsg.Data = buff;
                    dataMsg.BuffLength = 0;
                    dataMsg.FileLength = 0;

                    SocketChannel.SendData(dataMsg);
                }
            }
            else
            {
                // Send the file, message by message
                long sent = offset;
                // The loop stops at the end of the file, when the state leaves Transfering (for
                // example on Cancel), or when Read returns false. For a 100-byte file read 40
                // bytes at a time, sent goes 40, 80, 100 and the loop ends.
                while (sent < item.Length && item.State == ItemInfoState.Transfering)
                {
                    var dataMsg = new FileDataMessage(localDevice.ID, item.FileId, item.RelativePath, item.Name);
                    // The buffer size comes from the message, and BuffLength records how much of
                    // it is filled, so the last chunk can be shorter.
                    var buff = new byte[dataMsg.DataLength];

                    int read = 0;
                    long readStart = 0;
                    if (!item.Read(buff, out read, out readStart))
                    {
                        break;
                    }

                    dataMsg.Offset = readStart;
                    dataMsg.Data = buff;
                    dataMsg.BuffLength = read;
                    dataMsg.FileLength = item.Length;
                    
                    SocketChannel.SendData(dataMsg);

                    sent += read;
                }
            }
        }

        /// <summary>
        /// Only the root is set to Transfering. Each child is reset to Pending and sent in place on
        /// the worker thread, recursing into subdirectories. Only a directory with no children
        /// sends a FolderDataMessage, carrying isRoot so the receiver can tell an empty root from
        /// an empty subfolder.
        /// </summary>
        private void SendDirectory(DirectoryItem directory, bool isRoot = false)
        {
            if (isRoot)
            {
                directory.State = ItemInfoState.Transfering;
            }

            var childrenFiles = directory.Children;
            if(childrenFiles.Count>0)
            {
                foreach (var item in childrenFiles)
                {
                    item.State = ItemInfoState.Pending;
                    switch (item.Type)
                    {
                        case ItemInfoType.File:
                            SendFile((FileItem)item);
                            break;
                        case ItemInfoType.Directory:
                            SendDirectory((DirectoryItem)item);
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                directory.TransferBytes = directory.TransferBytes;
                
                FolderDataMessage folderMsg = new FolderDataMessage(localDevice.ID, directory.FileId,directory.Name, directory.RelativePath, isRoot);
                SocketChannel.SendCommand(folderMsg);
                return;
            }
        }
        #endregion

        /// <summary>
        /// Appends and signals under the same lock the worker searches under, so the worker sees
        /// the whole batch at once.
        /// </summary>
        private void AddSendItems(IEnumerable<ItemInfoBase> items)
        {
            lock (l)
            {
                SendFileList.AddRange(items);
                _sendSignal.Set();
            }
        }

        /// <summary>
        /// Send items take precedence over receive items that have the same FileId.
        /// </summary>
        private ItemInfoBase GetSendItem(string id)
        {
            ItemInfoBase item = null;

            lock (l)
            {
                item = SendFileList.FirstOrDefault(o => o.FileId == id);
            }

            if (item != null)
            {
                return item;
            }

            lock (l)
            {
                item = ReceiveFileList.FirstOrDefault(o => o.FileId == id);
            }

            return item;
        }

        /// <summary>
        /// Tells the peer before marking the item Error locally; both the send worker and the
        /// receive path use it when an item fails.
        /// </summary>
        private void HandleItemTransferError(ItemInfoBase item)
        {
            var msg = new TransferErrorMessage(item.FileId, localDevice.ID);
            SocketChannel.SendCommand(msg);

            item.State = ItemInfoState.Error;
            UpdateTransferState();
        }

        /// <summary>
        /// Unlike the error path, this does not change the item's state; callers invoke it only
        /// after they see Completed.
        /// </summary>
        private void HandleItemTransferComplete(ItemInfoBase item)
        {
            var msg = new TransferCompleteMessage(item.FileId, localDevice.ID);
            SocketChannel.SendCommand(msg);

            UpdateTransferState();
        }

        #region MessageHandle

        /// <summary>
        /// TargetDevice must already be set, because its Type selects the branch; a device of any
        /// other type, or a message that does not parse, changes nothing. In both branches
        /// TargetDevice is replaced by one built from the message and the channel's remote
        /// endpoint, so ContextID becomes the ID the peer announced.
        /// </summary>
        internal void ConnectMessageHandler(string json)
        {
            if(TargetDevice.Type == DeviceType.Mobile)
            {
                var connectMsg = Convertor.FromJson <ConnectMessage>(json);
                if(connectMsg != null)
                {
                    TargetDevice = Device.FromMessage(connectMsg, SocketChannel.RemoteEndPoint); ;

                    var secureManager = ServiceLocator.Current.GetInstance<SecureManager>();
                    // The temporary key is made permanent for the new ID before trust is decided,
                    // whether or not the device ends up trusted.
                    secureManager.MakeTempKeyPermanent(TargetDevice.ID);
                    // A mobile peer counts as trusted if it is already in the trust collection or
                    // if its Random equals the value SecureManager holds. An untrusted peer gets
                    // no reply, and State stays as it was.
                    bool isTrustDevice=false;
                    if (trustDeviceCollection.TrustDevices.Any(d=>d.ID==TargetDevice.ID))
                        isTrustDevice = true;
                    else
                    {
                        if (connectMsg.Random == secureManager.CurrentMobileRandom)
                            isTrustDevice = true;
                    }

                    if (isTrustDevice)
                        _LocalMessenger?.Send(this, "PeerRequested");
                }
            }
            else if(TargetDevice.Type == DeviceType.Desktop)
            {
                // A desktop peer is accepted at once: an AcceptMessage goes back and State becomes
                // Connected, which adds this context to ContextCollection.
                var connectMsg = Convertor.FromJson<ConnectMessage>(json);
                if (connectMsg != null)
                {
                    TargetDevice = Device.FromMessage(connectMsg, SocketChannel.RemoteEndPoint);

                    var acceptMsg = new AcceptMessage();
                    acceptMsg.ID = localDevice.ID;
                    SocketChannel.SendCommand(acceptMsg);
                    State = ContextState.Connected;
                }
            }
        }

        /// <summary>
        /// This handler and the three after it ignore their payload and only move State, which
        /// updates ContextCollection membership.
        /// </summary>
        internal void AcceptMessageHandler(string json)
        {
            State = ContextState.Connected;
        }

         internal void RejectMessageHandler(string json)
        {
            State = ContextState.Rejected;
        }

        internal void CancelMessageHandler(string json)
        {
            State = ContextState.Canceled;
        }

        internal void DisconnectMessageHandler(string json)
        {
            State = ContextState.Disconnected;
        }

        /// <summary>
        /// Throws ArgumentException for a list that does not parse or that comes from a device
        /// other than TargetDevice. Batches gather in SessionFileList, and when its count equals
        /// TotalFileCounts, FileListReceived fires with a copy and the list is cleared. Example: 50
        /// files announced in batches of 20, 20 and 10 fire the event only after the third batch.
        /// </summary>
        internal void FileListMessageHandler(string json)
        {
            var msg = Convertor.FromJson<FileListMessage>(json);
            if (msg == null || msg.ID != ContextID)
            {
                throw new ArgumentException();
            }

            var items = msg.Contents;
            if (items != null)
            {
                // Every batch of one announcement shares the time taken when its first batch
                // arrives.
                if (!SessionFileList.Any())
                {
                    currentDateTime = DateTime.Now;
                }

                var list_timeItems = items.Select(o =>
                {
                    // Only the last segment of the sender's name is kept and placed in the default
                    // directory, so "docs\a.txt" becomes DefaultDir\a.txt.
                    string Path_name = Path.Combine(config.DefaultDir, Path.GetFileName(o.FullName));
                    if (o.Type == ItemInfoType.File)
                    {
                        var item = new FileItem(Path_name, o.FileId)
                        {
                            SessionTime = currentDateTime,
                            State = ItemInfoState.Pending,
                            Remote = TargetDevice,
                            Local = localDevice,
                            Length = o.Length,
                            Root = null,
                            Parent = null,
                            IsReceived = true
                        };
                        return item;
                    }
                    else
                    {
                        var item = new DirectoryItem(Path_name,true, o.FileId)
                        {
                            SessionTime = currentDateTime,
                            State = ItemInfoState.Pending,
                            Remote = TargetDevice,
                            Local = localDevice,
                            Length = o.Length,
                            Root = null,
                            Parent = null,
                            IsReceived = true
                        };
                        return (ItemInfoBase)item;
                    }
                }).ToList();
                
                // Items can be matched by data messages as soon as they are added here, before the
                // whole announcement is complete.
                lock (l)
                {
                    ReceiveFileList.AddRange(list_timeItems);
                    UpdateTransferState();
                }
                // A batch larger than the announced total stays in ReceiveFileList but does not
                // count toward the session.
                if (list_timeItems.Count() <= msg.TotalFileCounts)
                {
                    list_timeItems.ForEach(o => SessionFileList.Add(o));
                }
                if (SessionFileList.Count() == msg.TotalFileCounts)
                {
                    FileListReceived?.Invoke(this, SessionFileList.ToList());
                    SessionFileList.Clear();
                }
            }
        }

        /// <summary>
        /// Throws for a missing message or one from another device. The cast to FileDataMessage
        /// happens outside the try, so a different DataMessage type throws instead of marking an
        /// item Error. Data for items that are neither Pending nor Transfering, such as cancelled
        /// ones, is dropped.
        /// </summary>
        internal void FileDataMessageHandler(DataMessage msg)
        {
            if (msg == null || msg.ID != ContextID)
            {
                throw new ArgumentException();
            }
            FileDataMessage dataMsg = (FileDataMessage)msg;
            ItemInfoBase item = null;
          
            lock (l)
            {
                item = ReceiveFileList.FirstOrDefault(o => o.FileId==dataMsg.FileID);
            }

            if (item != null && (item.State == ItemInfoState.Pending || item.State == ItemInfoState.Transfering))
            {
                try
                {
                    if (item.Type == ItemInfoType.File)
                    {
                        var fileitem = item as FileItem;
                        if (fileitem != null)
                        {
                            // OpenWrite is called for every chunk, and each write is placed at the
                            // offset carried in the message.
                            fileitem.OpenWrite();
                            fileitem.Write(dataMsg.Data, dataMsg.Offset);
                        }
                    }
                    else
                    {
                        // For a directory item, each distinct child path gets its own FileItem
                        // rooted at that directory. The FileItem is created on the child's first
                        // chunk with the length the sender reported.
                        string fullName = FileNamingHelper.RebuildChildrenFullName(dataMsg.FileName, item.Name, dataMsg.RelativePath);
                        item.FullName = FileNamingHelper.RebuildChildrenFullName(item.Name, null, item.RelativePath);
                        // For example, FileId "7", RelativePath "sub" and FileName "a.txt" give
                        // the key "7suba.txt".
                        string lkey = item.FileId + dataMsg.RelativePath + dataMsg.FileName;
                        if (_DictionaryChildren.Count == 0 || !_DictionaryChildren.ContainsKey(lkey))
                        {
                            FileItem childrenitem = new FileItem(fullName, lkey) { Root = (DirectoryItem)item, RelativePath = dataMsg.RelativePath, State = ItemInfoState.Pending , Length= dataMsg.FileLength, IsReceived = true };
                            _DictionaryChildren.Add(lkey,childrenitem);
                        }
                        var children = _DictionaryChildren[lkey];
                        children.OpenWrite();
                        children.Write(dataMsg.Data, dataMsg.Offset);
                    }
                    
                    // Completion is read from the item's state after the write, and only then is
                    // TransferCompleteMessage sent to the peer.
                    if (item.State == ItemInfoState.Completed)
                    {
                        HandleItemTransferComplete(item);
                    }
                }
                catch (Exception)
                {
                    // Any failure while writing marks the item Error and tells the peer; the
                    // exception is not rethrown.
                    HandleItemTransferError(item);
                }
            }
        }

        /// <summary>
        /// Creates locally the folder that an empty directory maps to. For a root the path is
        /// DefaultDir plus the item name; otherwise the message's relative path and folder name are
        /// appended, so item "Photos", relative path "trip" and name "raw" give
        /// DefaultDir\Photos\trip\raw.
        /// </summary>
        internal void FolderDataMessageHandler(string json)
        {
            var folderMsg = Convertor.FromJson<FolderDataMessage>(json);
            if (folderMsg == null || folderMsg.ID != ContextID)
            {
                throw new ArgumentException();
            }

            ItemInfoBase item = null;

            lock (l)
            {
                item = ReceiveFileList.FirstOrDefault(o => o.FileId == folderMsg.FolderID);
            }

            if(item!=null)
            {
                string fullName = Path.Combine(config.DefaultDir, item.Name);
                
                if (!folderMsg.IsRoot)
                {
                    {
                        fullName = Path.Combine(fullName, folderMsg.RelativePath);
                        fullName = Path.Combine(fullName, folderMsg.Name);
                    }
                }

                // A path that resolves outside the default directory, such as one built with ".."
                // segments, throws ArgumentException before any directory is created.
                if (!IsUnderDefaultDir(fullName))
                {
                    throw new ArgumentException();
                }
                    
                FileNamingHelper.CreateHierarchicalDir(fullName);
               
                item.FullName = fullName;
                item.TransferBytes = item.TransferBytes;

                if (item.State == ItemInfoState.Completed)
                {
                    HandleItemTransferComplete(item);
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and stripped of trailing separators, then compared without
        /// regard to case. The appended separator stops a sibling with a longer name from matching:
        /// with base C:\Recv, C:\Recv\a passes but C:\Recv2 fails. An empty DefaultDir falls back
        /// to the current directory.
        /// </summary>
        private bool IsUnderDefaultDir(string path)
        {
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(config.DefaultDir) ? "." : config.DefaultDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var target = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(target, baseDir, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Receive items are searched first, then send items. The matched item is only marked
        /// Cancel and no reply is sent; on a send item this also stops the chunk loop in SendFile.
        /// A null message fails the ID check whenever ContextID is set.
        /// </summary>
        internal void CancelTransferMessageHandler(string json)
        {
            var cancelMsg = Convertor.FromJson<CancelTransferMessage>(json);
            if (cancelMsg?.ID != ContextID)
            {
                throw new ArgumentException();
            }

            ItemInfoBase item;
            lock (l)
            {
                item = ReceiveFileList.FirstOrDefault(o => o.FileId == cancelMsg.ItemId);
            }
            if (item != null)
            {
                item.State = ItemInfoState.Cancel;
                UpdateTransferState();
            }
            else
            {
                lock (l)
                {
                    item = SendFileList.FirstOrDefault(o => o.FileId == cancelMsg.ItemId);
                }
                if (item != null)
                {
                    item.State = ItemInfoState.Cancel;
                    UpdateTransferState();
                }
            }
        }

        /// <summary>
        /// Uses the same lookup order as the cancel handler; the peer's report marks the local item
        /// Error without sending a message back.
        /// </summary>
        internal void TransferErrorMessageHandler(string json)
        {
            var transferErrorMsg = Convertor.FromJson<TransferErrorMessage>(json);
            if (transferErrorMsg?.ID != ContextID)
            {
                throw new ArgumentException();
            }

            ItemInfoBase item = null;
         
            lock (l)
            {
                item = ReceiveFileList.FirstOrDefault(o => o.FileId == transferErrorMsg.ItemId);
            }

            if (item != null)
            {
                item.State = ItemInfoState.Error;
                UpdateTransferState();
            }
            else
            {
                lock (l)
                {
                    item = SendFileList.FirstOrDefault(o => o.FileId == transferErrorMsg.ItemId);
                }
                if (item != null)
                {
                    item.State = ItemInfoState.Error;
                    UpdateTransferState();
                }
            }
        }

        /// <summary>
        /// Unlike the cancel and error handlers, this one searches send items first. A match gets
        /// Progress 100 and the Completed state.
        /// </summary>
        internal void TransferCompleteMessageHandler(string json)
        {
            var transferCompleteMsg = Convertor.FromJson<TransferCompleteMessage>(json);
            if (transferCompleteMsg?.ID != ContextID)
            {
                throw new ArgumentException();
            }

            ItemInfoBase item = null;
            
            lock (l)
            {
                item = SendFileList.FirstOrDefault(o => o.FileId == transferCompleteMsg.ItemId);
            }

            if (item != null)
            {
                item.Progress = 100;
                item.State = ItemInfoState.Completed;
                UpdateTransferState();
            }
            else
            {
                lock (l)
                {
                    item = ReceiveFileList.FirstOrDefault(o => o.FileId == transferCompleteMsg.ItemId);
                }

                if (item != null)
                {
                    item.Progress = 100;
                    item.State = ItemInfoState.Completed;
                    UpdateTransferState();
                }
            }
        }
        #endregion

        /// <summary>
        /// Channel callback that adds the bytes just sent to a send item's TransferBytes, but only
        /// while that item is Transfering; receive items and unknown ids are ignored.
        /// </summary>
        private void NotifyItemTransferChanged(string id,int length)
        {
            ItemInfoBase item = null;


            lock (l)
            {
                item = SendFileList.FirstOrDefault(o => o.FileId == id);
            }

            if (item != null && item.State == ItemInfoState.Transfering)
            {
                item.TransferBytes += length;
            }
        }

        /// <summary>
        /// Channel callback that reports whether a send item is still Transfering; an unknown id
        /// gives false.
        /// </summary>
        private bool PreCheckItemState(string id)
        {
            ItemInfoBase item = null;

            lock (l)
            {
                item = SendFileList.FirstOrDefault(o => o.FileId == id);
            }

            if (item != null && item.State == ItemInfoState.Transfering)
            {
                return true;
            }
            else
                return false;
        }
        #region Callback

        /// <summary>
        /// The meaning of arg2 depends on the state: it is the peer's user name for PwdRequired and
        /// the negotiated AesSic for VerifyOK.
        /// </summary>
        private void OnPasswordCheckStateChanged(PasswordCheckState state, object arg2)
        {
            switch (state)
            {
                case PasswordCheckState.PwdRequired:
                    // A peer asking for a password is treated as a desktop, with only its user
                    // name known until its ConnectMessage arrives.
                    TargetDevice = new Device()
                    {
                        UserName = (string)arg2,
                        Type = DeviceType.Desktop
                    };
                    _LocalMessenger?.Send(this, "PeerRequested");
                    break;
                case PasswordCheckState.StartPwdCheck:
                    State = ContextState.SecureConnecting;
                    break;
                case PasswordCheckState.VerifyFail:
                    // Clearing the password lets the same value be entered again and pass Set's
                    // change check; the empty value itself does not restart the check.
                    Password = String.Empty;
                    State = ContextState.SecuredVerifyFailed;
                    break;
                case PasswordCheckState.VerifyOK:
                    // The cipher is installed on the channel before State changes and before the
                    // initiator sends its ConnectMessage; the other side waits for that message in
                    // ConnectMessageHandler.
                    SocketChannel.AesSic = (AesSic)arg2;
                    State = ContextState.SecuredConnected;
                    if (IsConnectionInitiator)
                    {
                        var connMsg = new ConnectMessage(localDevice);
                        SocketChannel.SendCommand(connMsg);
                    }
                    break;
                case PasswordCheckState.CancelPwdCheck:
                    if (IsConnectionInitiator) {    State = ContextState.Rejected;    }
                    else                       {    State = ContextState.Canceled;    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Throws when the reply is for another device; the later null check matters only when
        /// ContextID is also null.
        /// </summary>
        public void BrowseCountResultHandler(string json)
        {
            var countResult = Convertor.FromJson<BrowseCountResultMessage>(json);
            if (countResult?.ID != ContextID)
            {
                throw new ArgumentException();
            }

            if(countResult!=null)
                PhoneItemsCountReceived?.Invoke(countResult.Type, countResult.Path, countResult.Count);
        }

        /// <summary>
        /// For Files and Audio, file entries are listed before directory entries. Other types carry
        /// only file entries; those without a thumbnail are stored in phoneItemInfoDir and
        /// requested together in one PullMessage with the thumbnail flag set. The event is raised
        /// right away, before any thumbnail arrives.
        /// </summary>
        public void BrowseItemsResultHandler(string json)
        {
            var message = Convertor.FromJson<BrowseItemsResultMessage>(json);
            if (message==null || message.ID != ContextID)
            {
                throw new ArgumentException();
            }
            var list = new List<PhoneItemInfo>();
            if (message.Type == BrowseType.Files || message.Type == BrowseType.Audio)
            {
                if (message.FileItems != null && message.FileItems.Count>0)
                    list.AddRange(message.FileItems.Select(f=>{f.Remote = TargetDevice; f.Local = localDevice; return new PhoneItemInfo(f, message.Type); }));
                if (message.DirectoryItems != null && message.DirectoryItems.Count > 0)
                    list.AddRange(message.DirectoryItems.Select(d => { d.Remote = TargetDevice; d.Local = localDevice; return new PhoneItemInfo(d, message.Type); }));
            }
            else
            {
                if (message.FileItems != null && message.FileItems.Count > 0)
                {
                    var ids = new List<string>();
                    foreach (var f in message.FileItems)
                    {
                        f.Remote = TargetDevice;
                        f.Local = localDevice;
                        var item = new PhoneItemInfo(f, message.Type);
                        if (!item.HasThumbnail())
                        {
                            ids.Add(f.MediaStoreId);
                            phoneItemInfoDir[f.MediaStoreId] = item;
                        }
                        list.Add(item);
                    }
                    if (ids.Count > 0)
                    {
                        var pullMsg = new PullMessage(localDevice.ID, message.Type, ids, true);
                        SocketChannel.SendCommand(pullMsg);
                    }

                }
            }
            PhoneItemsReceived?.Invoke(message.Type, message.Path, message.Index, list);
        }
        /// <summary>
        /// Matches the thumbnail to a waiting phone item by MediaId, and unknown ids are ignored.
        /// An item with no DefaultThumbnail path returns before removal, so it stays in
        /// phoneItemInfoDir.
        /// </summary>
        public void ThumbnailMessagetHandler(DataMessage msg)
        {

            var message = (ThumbnailMessage)msg;
            if (message?.ID != ContextID)
            {
                throw new ArgumentException();
            }
            if (phoneItemInfoDir.ContainsKey(message.MediaId))
            {
                var item = phoneItemInfoDir[message.MediaId];
                if(item==null||string.IsNullOrEmpty(item.DefaultThumbnail))
                {
                    return;
                }

                // Any existing file is deleted first, because FileMode.CreateNew throws when the
                // file already exists.
                if (File.Exists(item.DefaultThumbnail)) File.Delete(item.DefaultThumbnail);

                using (var fs = new FileStream(item.DefaultThumbnail, FileMode.CreateNew, FileAccess.Write, FileShare.Read, message.Thumbnail.Length, FileOptions.Asynchronous | FileOptions.WriteThrough)) 
                {
                    fs.Write(message.Thumbnail, 0, message.Thumbnail.Length);
                }

                item.UpdateThumbnail();
                // Once the entry is removed, a repeated thumbnail for the same id is ignored.
                phoneItemInfoDir.Remove(message.MediaId);
            }
        }

        /// <summary>
        /// Closes the channel and drops the device from the trust collection, then moves to
        /// Disconnected, which removes this context from ContextCollection.
        /// </summary>
        public void UnpairMessageHandler(string json)
        {
            var message = Convertor.FromJson<UnpairMessage>(json);
            if (message?.ID != ContextID)
            {
                throw new ArgumentException();
            }
            SocketChannel.Close();
            trustDeviceCollection.Remove(TargetDevice.ID);

            State = ContextState.Disconnected;
        }

        /// <summary>
        /// A faulted socket goes straight to Disconnected, with the same removal from
        /// ContextCollection.
        /// </summary>
        private void OnSocketFaulted()
        {
            State = ContextState.Disconnected;
        }

        #endregion

        #region Private Static Member
        static private readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion
    }
}
