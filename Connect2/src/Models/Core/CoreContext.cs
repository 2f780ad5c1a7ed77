/*
 * Holds the state of one session with a peer device: who the peer is, the connection and
 * password-check state machine, the send and receive item lists, one auto-sync session and
 * phone-browsing results. Incoming protocol messages arrive as JSON through the internal handler
 * methods. Most handlers first check that the sender ID matches ContextID, then update item
 * states, answer the peer over SocketChannel and raise property changes or events for the UI. The
 * SocketChannel setter must run before Send, Cancel and the sync methods, because it creates the
 * send manager and hooks the channel callbacks. The lock object l guards most lookups in the
 * shared lists and the auto-sync flags, since handlers and thread-pool work touch them from
 * different threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Connect2.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Connect2.Models.Protocol;
using System.Windows;
using Connect2.Security;
using Connect2.DB;

using Connect2.Foundation;
using Connect2.Foundation.Metrics;

using NLog;
using System.Windows.Threading;
using CommonServiceLocator;
using Connect2.Models.Channel;
using Connect2.Models.Channel.Cipher;

namespace Connect2.Models.Core
{
    /// <summary>
    /// The ObservableObject base supplies Set and RaisePropertyChanged, which this class uses to
    /// push connection, transfer and sync state to bound views.
    /// </summary>
    public class CoreContext : ObservableObject
    {
        /// <summary>
        /// Raised with a full file list once every part announced by TotalFileCounts has arrived.
        /// For auto-sync it carries the syncing children; otherwise it carries a copy of the
        /// collected session list.
        /// </summary>
        public event Action<CoreContext, List<ItemInfoBase>> FileListReceived;
        /// <summary>
        /// Arguments are browse type, path and item count, taken from a BrowseCountResultMessage.
        /// </summary>
        public event Action<BrowseType, string, int> PhoneItemsCountReceived;
        /// <summary>
        /// Arguments are browse type, path, page index and the converted items of one
        /// BrowseItemsResultMessage page.
        /// </summary>
        public event Action<BrowseType, string, int, List<PhoneItemInfo>> PhoneItemsReceived;
        #region 成员变量
        /// <summary>
        /// 本地消息通信器
        /// </summary>
        private IMessenger _LocalMessenger;
        /// <summary>
        /// 密码验证对象
        /// </summary>
        private PasswordCheck _PasswordCheck;

        /// <summary>
        /// The auto-sync session created by StartSyncPhone. FileListMessageHandler fills it and
        /// GetReceiveItems searches it. CancelSyncPhone removes it from AutoSyncList but leaves
        /// this field set.
        /// </summary>
        private AutoSyncItems _CurrentAutoSyncItem;
        /// <summary>
        /// Set to true by StartSyncPhone. It becomes false when no grandchild is Pending or
        /// Transfering, or when CancelSyncPhone runs. While true, IsAutoSyncAvailable is false and
        /// GetReceiveItems searches the sync session first.
        /// </summary>
        private bool _isAutoSyncOngoing;

        /// <summary>
        /// Auto-sync settings for the current TargetDevice ID, reloaded whenever TargetDevice is
        /// assigned. It is set to null by the failure states of State and replaced by
        /// AutoSyncPropertyChanged events.
        /// </summary>
        private AutoSyncProperty AutoSyncProperty;
        #endregion

        #region 成员变量: 消息处理
        /// <summary>
        /// Backing field of Password; only a changed, non-empty value starts a password check.
        /// </summary>
        private string password = string.Empty;

        public List<ItemInfoBase> SendFileList { get; } = new List<ItemInfoBase>();
        public List<ItemInfoBase> ReceiveFileList { get; } = new List<ItemInfoBase>();

        /// <summary>
        /// Collects the parts of a file list or resume list that the peer splits over several
        /// messages. Both FileListMessageHandler and ResumeListMessageHandler add to it and clear
        /// it once its count equals the message's TotalFileCounts.
        /// </summary>
        private IList<ItemInfoBase> SessionFileList = new List<ItemInfoBase>();
        public List<AutoSyncItems> AutoSyncList { get; } = new List<AutoSyncItems>();
        Device targetDevice = null;
        /// <summary>
        /// The service locator resolves these at construction, so the container must already be
        /// configured when a context is created.
        /// </summary>
        private IAutoSyncCollection AutoSyncMgr = ServiceLocator.Current.GetInstance<IAutoSyncCollection>();
        DateTime startDateTime = DateTime.Now;
        /// <summary>
        /// SessionTime stamp taken when the first part of a list arrives, that is when
        /// SessionFileList is empty, so every part of one list shares one time.
        /// </summary>
        DateTime currentDateTime;
        Configuration config = ServiceLocator.Current.GetInstance<Configuration>();
        ITrustDeviceCollection trustDeviceCollection = ServiceLocator.Current.GetInstance<ITrustDeviceCollection>();
        /// <summary>
        /// Lock object for the send and receive lists, the auto-sync session and its flags.
        /// </summary>
        object l = new object();
        /// <summary>
        /// Maps a MediaStoreId to the PhoneItemInfo whose thumbnail was requested. A later request
        /// for the same id overwrites the entry, and the entry is removed once the thumbnail file
        /// is written.
        /// </summary>
        IDictionary<string, PhoneItemInfo> phoneItemInfoDir = new Dictionary<string, PhoneItemInfo>();
        /// <summary>
        /// Running total of files announced across the parts of an auto-sync file list, including
        /// files skipped because they already exist. It is reset by StartSyncPhone and compared
        /// with TotalFileCounts to detect the last part. For example, parts of 20 and 5 with a
        /// total of 25 reach 25 on the second part.
        /// </summary>
        long needAutoSyncFileCount = 0;
        #endregion

        /// <summary>
        /// Created in the constructor, so receive-side cancels and merges work before a channel is
        /// attached.
        /// </summary>
        internal ReceiveFilesManager receiveManager { get; private set; }
        /// <summary>
        /// Stays null until SocketChannel is first assigned, and is replaced by a new manager on
        /// every later assignment.
        /// </summary>
        SendFilesManager sendManager = null;
        #region 成员变量: 网络通信

        /// <summary>
        /// 网络类型，如：WIFI，「本地连接、本地连接 2」之类的
        /// </summary>
        public NetworkType NetworkType { get; private set; }

        /// <summary>
        /// SocketChannel
        /// </summary>
        private SocketChannel _SocketChannel;
        #endregion

        #region 成员变量: 连接状态

        /// <summary>
        /// 状态
        /// </summary>
        private ContextState state;
        #endregion
        #region 属性
        /// <summary>
        /// 上下文的开始时间
        /// </summary>
        public DateTime StartDateTime
        {
            get { return startDateTime; }
            set
            {
                // Set returns true only when the value differs, so the formatted string is
                // announced only on a real change.
                if (Set(() => StartDateTime, ref startDateTime, value))
                {
                    RaisePropertyChanged(() => StartDateTimeString);
                }
            }
        }
        /// <summary>
        /// Month-day-year followed by hours and minutes on a 24-hour clock. The ':' in a custom
        /// format is the current culture's time separator.
        /// </summary>
        public string StartDateTimeString => startDateTime.ToString("MM-dd-yyyy HH:mm");

        public bool CanSync
        {
            get
            {
                // Requires TargetDevice to be set. Only a mobile peer reached over Ethernet or
                // Wireless qualifies; Hotspot and Unknown networks do not.
                return this.TargetDevice.Type == DeviceType.Mobile &&
                    (this.NetworkType == NetworkType.Ethernet || this.NetworkType == NetworkType.Wireless);
            }
        }

        /// <summary>
        /// 密码验证对象
        /// </summary>
        public PasswordCheck PasswordCheck
        {
            get { return _PasswordCheck; }
            set
            {
                // A null value is ignored and the previous check object is kept. Each non-null
                // assignment subscribes OnPasswordCheckStateChanged to that object.
                if (value != null)
                {
                    _PasswordCheck = value;
                    _PasswordCheck.PasswordCheckStateChanged += OnPasswordCheckStateChanged;
                }
            }
        }

        /// <summary>
        /// 当前设备
        /// </summary>
        public Device TargetDevice
        {
            get { return targetDevice; }
            internal set
            {
                // Assigning the device also reloads its auto-sync settings. A null device passes a
                // null ID to AutoSyncMgr.Get.
                targetDevice = value;
                AutoSyncProperty = AutoSyncMgr.Get(TargetDevice?.ID);
            }
        }

        public LocalDevice LocalDevice
        {
            get
            {
                // Resolved from the container on every access rather than cached.
                return ServiceLocator.Current.GetInstance<LocalDevice>();
            }
        }

        /// <summary>
        /// 网络Channel
        /// </summary>
        public SocketChannel SocketChannel
        {
            get { return _SocketChannel; }
            set
            {
                // Before a channel is replaced, the current send manager stops its sends, so no
                // file keeps writing through the old channel.
                if (_SocketChannel != null)
                {
                    sendManager?.StopSendFiles();
                }
                _SocketChannel = value;
                // The value must be non-null. The new channel reports faults, per-chunk progress
                // and pre-send checks back to this context, and a fresh SendFilesManager is bound
                // to it.
                _SocketChannel.SocketFaulted += OnSocketFaulted;
                _SocketChannel.RegisterItemTransferChanged(NotifyItemTransferChanged);
                _SocketChannel.RegisterPreCheckItemState(PreCheckItemState);
                this.sendManager = new SendFilesManager(this);
                // A send that throws while its item is still Transfering (not cancelled meanwhile)
                // is an I/O error, and the peer is told.
                this.sendManager.ItemTransferErrorHappenned += item =>
                {
                    if (item.State == ItemInfoState.Transfering)
                    {
                        HandleItemTransferError(item);
                    }
                };
                // Runs after the assignment because GetNetworkType reads
                // SocketChannel.LocalEndPoint. The result is reported to metrics and announced to
                // bindings.
                this.NetworkType = this.GetNetworkType();
                ServiceLocator.Current.GetInstance<MetricManager>().ReportNetworkType(this.NetworkType.ToString());
                RaisePropertyChanged(() => NetworkType);
            }
        }

        private NetworkType GetNetworkType()
        {
            // Compares the local address of the connected socket with the addresses of the local
            // device's endpoints.
            var iplist = LocalDevice.IpEndPointExs;
            string ipLocal = SocketChannel.LocalEndPoint.Address.ToString();
            // These two fixed local addresses are classed as Hotspot before any adapter lookup.
            if (ipLocal.Equals("192.168.173.1") || ipLocal.Equals("192.168.137.1"))
            {
                return NetworkType.Hotspot;
            }
            try
            {
                // Single throws when no endpoint, or more than one endpoint, has the socket's
                // address. The catch turns both cases into Unknown. For example, two adapters
                // reporting the same address yield Unknown.
                return iplist.Single(ip => ip.IpEndPoint.Address.ToString().Equals(ipLocal)).Type;
            }
            catch
            {
                return NetworkType.Unknown;
            }
        }

        /// <summary>
        /// 状态
        /// </summary>
        public ContextState State
        {
            get { return state; }
            set
            {
                // The side effects run before Set, and they run even when the value equals the
                // current state. Connected adds this context to ContextCollection.Default on every
                // such assignment. The four failure states drop AutoSyncProperty, so
                // IsAutoSyncAvailable turns false.
                switch (value)
                {
                    case ContextState.Connected: // 连接至管理表
                        ContextCollection.Default.Add(this);
                        break;
                    case ContextState.SecuredVerifyFailed:
                    case ContextState.Rejected:
                    case ContextState.Canceled:
                    case ContextState.Failed:
                        this.AutoSyncProperty = null;
                        break;
                }

                Set(() => State, ref state, value);
            }
        }

        /// <summary>
        /// 传输状态
        /// </summary>
        public ContextTransferState TransferState
        {
            get
            {
                // The checks run in order: both lists idle gives Idle (two empty lists also count,
                // since All is true on empty), then any I/O or socket error gives Error, then all
                // items Completed or Cancel gives Complete, and anything else gives Transfering.
                // For example, one received Completed item and one sent Pending item give
                // Transfering.
                if (ReceiveFileList.All(item => item.State == ItemInfoState.Idle))
                {
                    if (SendFileList.All(item => item.State == ItemInfoState.Idle))
                    {
                        return ContextTransferState.Idle;
                    }
                }
                if (ReceiveFileList.Any(item => (item.State == ItemInfoState.FileIOError || item.State == ItemInfoState.SocketError))
                    || SendFileList.Any(item => (item.State == ItemInfoState.FileIOError || item.State == ItemInfoState.SocketError)))
                {
                    return ContextTransferState.Error;
                }
                if (ReceiveFileList.All(item => (item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel)))
                {
                    if (SendFileList.All(item => (item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel)))
                    {
                        return ContextTransferState.Complete;
                    }
                }
                return ContextTransferState.Transfering;
            }
        }
        public ContextTransferState SendTransferState
        {
            get
            {
                // Unlike TransferState, ongoing work is checked before errors. For example, one
                // Transfering item and one FileIOError item give Transfering here but Error in
                // TransferState. The final Idle covers mixes such as Completed items alongside
                // Idle ones.
                if (SendFileList.All(item => item.State == ItemInfoState.Idle))
                {
                    return ContextTransferState.Idle;
                }
                if (SendFileList.Any(item => item.State == ItemInfoState.Transfering || item.State == ItemInfoState.Pending))
                {
                    return ContextTransferState.Transfering;
                }
                if (SendFileList.Any(item => (item.State == ItemInfoState.FileIOError || item.State == ItemInfoState.SocketError)))
                {
                    return ContextTransferState.Error;
                }
                if (SendFileList.All(item => (item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel)))
                {
                    return ContextTransferState.Complete;
                }
                return ContextTransferState.Idle;
            }
        }
        public ContextTransferState SyncTransferState
        {
            get
            {
                // With no sync session this reports Idle. Otherwise any Pending or Transfering
                // child gives Transfering, all children Completed or Cancel give Complete, and any
                // other leftover state, such as SocketError or Idle, gives Error.
                if (_CurrentAutoSyncItem == null)
                {
                    return ContextTransferState.Idle;
                }

                if (_CurrentAutoSyncItem.GetSyncingChildren().Any(item => item.State == ItemInfoState.Transfering || item.State == ItemInfoState.Pending))
                {
                    return ContextTransferState.Transfering;
                }
                if (_CurrentAutoSyncItem.GetSyncingChildren().All(item => (item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel)))
                {
                    return ContextTransferState.Complete;
                }
                return ContextTransferState.Error;
            }
        }
        private int _SendProgress = 0;
        public int SendProgress
        {
            get { return _SendProgress; }
            set { Set(ref _SendProgress, value); }
        }
        public bool IsAutoSyncAvailable
        {
            get
            {
                // Needs valid settings for the current device and no sync already running.
                return this.AutoSyncProperty != null && this.AutoSyncProperty.IsValid && !_isAutoSyncOngoing;
            }
        }
        #endregion
        /// <summary>
        /// 构造方法
        /// </summary>
        public CoreContext()
        {

            // Only the receive manager can be built here; the send manager needs a channel and is
            // built by the SocketChannel setter.
            receiveManager = new ReceiveFilesManager(this);
            AutoSyncMgr.AutoSyncPropertyChanged += (property) =>
            {
                // A settings change is adopted when none is loaded yet or when its ID matches the
                // loaded one. Changes for other devices are ignored.
                if (this.AutoSyncProperty == null || this.AutoSyncProperty?.ID == property?.ID)
                {
                    this.AutoSyncProperty = property;
                    RaisePropertyChanged(() => IsAutoSyncAvailable);
                }
            };
        }




        #region 获取属性
        /// <summary>
        /// 获取上下文ID
        /// </summary>
        public string ContextID
        {
            // Null when no TargetDevice is set. The incoming-message handlers compare sender IDs
            // against this value.
            get { return TargetDevice?.ID; }
        }
        #endregion
        /// <summary>
        /// 用户输入的连接密码
        /// </summary>
        public string Password
        {
            get { return password; }
            set
            {
                // Nothing happens unless the value actually changed. Only the side that did not
                // initiate the connection starts a check, and only for a non-empty password, so
                // clearing the password on VerifyFail does not restart it. PasswordCheck must
                // already be assigned.
                if (Set(() => Password, ref password, value))
                {
                    if (!IsConnectionInitiator && !string.IsNullOrEmpty(Password))
                    {
                        State = ContextState.SecureConnecting;
                        PasswordCheck.StartCheckPassword(LocalDevice.UserName, password);
                    }
                }
            }
        }
        /// <summary>
        /// 是否是连接发起者
        /// 安全验证后会设置此值，不一定是连接请求的发起者，因为双连接的情况，手机也会发起连接请求
        /// </summary>
        public bool IsConnectionInitiator { get; set; }
        #region 方法

        #region 方法: 消息处理
        public void RegisterMessenger(IMessenger messenger)
        {
            // The messenger raises PeerRequestedToken. Until one is registered, those
            // notifications are skipped.
            _LocalMessenger = messenger;
        }

        /// <summary>
        /// 发送文件
        /// </summary>
        public void Send(IEnumerable<ItemInfoBase> items)
        {
            // Ignored unless Connected. The items are enumerated more than once on a pool thread,
            // so the sequence must yield the same items each time.
            if (State != ContextState.Connected)
                return;
            ThreadPool.QueueUserWorkItem((state) =>
            {
                // The peer first receives the file-list messages announcing the items. Only then
                // are the items added to SendFileList and the send manager started. If the helper
                // returns null, nothing is added or sent.
                var splitHelper = new FileListSplitHelper(LocalDevice.ID, items);

                var list = splitHelper.GetAllFileListMessage();
                if (list == null)
                {
                    return;
                }
                list.ForEach(msg =>
                {
                    SocketChannel.SendCommand(msg);
                });
                this.AddSendItems(items);
                sendManager.Send();

                UpdateTransferState();
            });
        }

        public void ResumeSend()
        {
            if (State != ContextState.Connected)
                return;
            ThreadPool.QueueUserWorkItem((state) =>
            {

                IList<ItemInfoBase> list = null;
                // Under the lock, receive items left in SocketError by OnSocketFaulted go back to
                // Pending. Every unfinished item is then copied into a fresh item of the same kind
                // that keeps FileId, transferred bytes, relative path, length and MediaStoreId, so
                // the peer can continue from TransferBytes.
                lock (l)
                {
                    ReceiveFileList.ForEach(o =>
                    {
                        if (o.State == ItemInfoState.SocketError)
                        {
                            o.State = ItemInfoState.Pending;
                        }
                    });
                    UpdateTransferState();
                    list = ReceiveFileList.
                        Where(o => o.State == ItemInfoState.Pending || o.State == ItemInfoState.Transfering || o.State == ItemInfoState.SocketError)
                            .Select(o =>
                            {
                                ItemInfoBase item = null;
                                if (o.Type == ItemInfoType.File)
                                {
                                    item = new FileItem(new FileInfo(o.FullName), o.FileId);
                                }
                                else if (o.Type == ItemInfoType.AutoSync)
                                {
                                    // Auto-sync entries are rebuilt from their remote path and
                                    // also carry over their child items.
                                    item = new SyncItem(o.RemoteFullName, o.Name, o.FileId);
                                    item.MediaStoreId = o.MediaStoreId;
                                    ((SyncItem)item).AddChildren(((SyncItem)o).Children);
                                }
                                else
                                {
                                    // Anything that is neither a file nor an auto-sync entry is
                                    // rebuilt as a directory from its local FullName.
                                    item = new DirectoryItem(new DirectoryInfo(o.FullName), true, o.FileId);
                                }

                                item.TransferBytes = o.TransferBytes;
                                item.RelativePath = o.RelativePath;
                                item.Length = o.Length;
                                item.MediaStoreId = o.MediaStoreId;
                                return item;
                            })
                            .ToList();
                }
                // The resume list messages are sent only when at least one unfinished item exists.
                if (list != null && list.Count > 0)
                {
                    var splitHelper = new ResumeListSplitHelper(LocalDevice.ID, list);

                    var openFiles = splitHelper.GetAllFileListMessage();
                    if (openFiles != null)
                    {
                        openFiles.ForEach(msg =>
                        {
                            SocketChannel.SendCommand(msg);
                        });
                        UpdateTransferState();
                    }
                }


            });
        }

        public AutoSyncRecord TargetDeviceLatestAutoSyncRecord
        {
            get
            {
                // Reads the database on every access and requires TargetDevice to be set.
                return AutoSyncDataBase.Default.GetLatestRecord(TargetDevice.ID);
            }
        }
        /// <summary>
        /// 创建一个pull的请求
        /// </summary>
        /// <param name="items">拉取的文件</param>
        public void Pull(IEnumerable<ItemInfoBase> items, BrowseType type, string path)
        {
            // Unlike Send, no Connected check happens here. The items are marked as received and
            // added to ReceiveFileList before any request goes out.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                ReceiveFileList.AddRange(items.Select(o =>
                {
                    o.IsReceived = true;
                    o.RemoteFullName = o.FullName;
                    return o;
                }));

                // Requests are sent in pages of 20. For example, 45 items give three PullMessages
                // with offsets 0, 20 and 40, holding 20, 20 and 5 entries. Because the loop is
                // do-while, an empty selection still sends one request with an empty list.
                int batch = 20;

                int count = items.Count();
                int index = 0;
                // move max 20 items a time, to avoid too many item crash
                do
                {

                    // For file browsing, each name is joined to the browsed path, or sent bare
                    // when the path is empty. Every other browse type identifies items by
                    // MediaStoreId.
                    var list = items
                        .Skip(index)
                        .Take(batch)
                        .Select(o => type == BrowseType.Files ? (string.IsNullOrEmpty(path) ? o.Name : Path.Combine(path, o.Name)) : o.MediaStoreId).ToList();
                    var pullRequestMessage = new PullMessage(LocalDevice.ID, type, list);
                    SocketChannel.SendCommand(pullRequestMessage);

                    index += batch;
                }
                while (index < count);
            });

        }

        /// <summary>
        /// 取消数据发送
        /// </summary>
        /// <param name="item"></param>
        public void Cancel(ItemInfoBase item)
        {
            // Null items and items not Pending or Transfering are left unchanged.
            if (item == null)
            {
                return;
            }
            if (item.State == ItemInfoState.Pending || item.State == ItemInfoState.Transfering)
            {
                // An auto-sync entry is cancelled as a whole. The children still Pending or
                // Transfering are collected before receiveManager.Cancel runs, and the peer gets
                // one cancel message per collected child.
                if (item is SyncItem)
                {
                    SyncItem syncItem = (SyncItem)item;
                    item.State = ItemInfoState.Cancel;
                    List<ItemInfoBase> needCanncelItems = new List<ItemInfoBase>();
                    foreach (var file in syncItem.Children)
                    {
                        if (file.State == ItemInfoState.Pending || file.State == ItemInfoState.Transfering)
                        {
                            needCanncelItems.Add(file);
                        }
                    }
                    receiveManager.Cancel(item);
                    foreach (var file in needCanncelItems)
                    {
                        var message = new CancelTransferMessage(file.FileId, LocalDevice.ID);
                        SocketChannel.SendCommand(message);
                    }
                    // Requires an active sync session. The ongoing flag stays true while any child
                    // of the session is Idle, Pending or Transfering.
                    _isAutoSyncOngoing = _CurrentAutoSyncItem.Children.Any(i => i.State == ItemInfoState.Idle || i.State == ItemInfoState.Pending || i.State == ItemInfoState.Transfering);
                    UpdateTransferState();
                    UpdateAutoSyncState();
                    return;
                }
                // The item is marked Cancel first, even when GetSendItem below finds nothing.
                item.State = ItemInfoState.Cancel;
                var cancelMessage = new CancelTransferMessage(item.FileId, LocalDevice.ID);

                // The send list is searched first, then the receive list. The peer is told about
                // the cancel only when an item is found. A received item closes its write stream.
                var sendItem = GetSendItem(item.FileId);
                if (sendItem != null)
                {
                    sendItem.State = ItemInfoState.Cancel;
                    // IsReceived decides which manager owns the stream: the receive manager for
                    // incoming items, the send manager for outgoing ones.
                    if (sendItem.IsReceived)
                    {
                        receiveManager.Cancel(sendItem);
                    }
                    else
                    {
                        sendManager.Cancel(sendItem);
                    }
                    SocketChannel.SendCommand(cancelMessage);
                    UpdateTransferState();
                }
            }
        }

        /// <summary>
        /// 批量取消
        /// </summary>
        /// <param name="items"></param>
        public void CancelRange(IEnumerable<ItemInfoBase> items)
        {
            // Items are cancelled one by one, each under Cancel's own rules, so null and finished
            // items are skipped.
            foreach (var item in items)
            {
                Cancel(item);
            }
        }

        public void GetPhoneItemsCount(BrowseType type, string path)
        {
            // The reply arrives in BrowseCountResultHandler and is forwarded through
            // PhoneItemsCountReceived.
            var msg = new BrowseCountMessage(type, path) { ID = LocalDevice.ID };
            SocketChannel.SendCommand(msg);
        }

        public void GetPhoneItems(BrowseType type, int index, int size, string path)
        {
            // The index and size select one page; the reply arrives in BrowseItemsResultHandler
            // with the same index.
            var msg = new BrowseItemsMessage(type, index, size, path) { ID = LocalDevice.ID };
            SocketChannel.SendCommand(msg);
        }

        public void StartSyncPhone(MetricManager.SyncType type)
        {
            // Does nothing unless auto-sync is available. A per-device subfolder named by the
            // target ID is created under the default pictures, music and video folders when
            // missing.
            if (IsAutoSyncAvailable)
            {
                ServiceLocator.Current.GetInstance<MetricManager>().ReportFeature("Sync", "Sync", type.ToString());
                var picturesDir = Properties.Settings.Default.DefaultPicturesDir;
                picturesDir = Path.Combine(picturesDir, TargetDevice.ID);
                CreateLocalizedDirectory(picturesDir);

                var musicDir = Properties.Settings.Default.DefaultMusicsDir;
                musicDir = Path.Combine(musicDir, TargetDevice.ID);
                CreateLocalizedDirectory(musicDir);

                var videosDir = Properties.Settings.Default.DefaultVideoDir;
                videosDir = Path.Combine(videosDir, TargetDevice.ID);
                CreateLocalizedDirectory(videosDir);

                // The ongoing flag is set and announced before the request is sent, so bindings
                // see sync as unavailable at once.
                _isAutoSyncOngoing = true;
                RaisePropertyChanged(() => IsAutoSyncAvailable);
                needAutoSyncFileCount = 0;
                // The session is built from the current settings' kinds and action. Its start time
                // is copied into every child and into StartDateTime, so all rows of one sync share
                // one time.
                _CurrentAutoSyncItem = new AutoSyncItems(AutoSyncProperty.Kinds, AutoSyncProperty.Action, TargetDevice);
                DateTime syncStartTime = DateTime.Now;
                _CurrentAutoSyncItem.SyncStartTime = syncStartTime;
                _CurrentAutoSyncItem.Children.ForEach(item =>
                {
                    item.SessionTime = syncStartTime;
                });
                StartDateTime = syncStartTime;
                RaisePropertyChanged(() => SyncTransferState);
                AutoSyncList.Add(_CurrentAutoSyncItem);
                // The peer answers with FileListMessages flagged IsForAutoSync, which
                // FileListMessageHandler adds to this session.
                var message = new AutoSyncMessage(AutoSyncProperty.Kinds, AutoSyncProperty.Action) { ID = LocalDevice.ID };
                SocketChannel.SendCommand(message);
            }
        }

        public void CancelSyncPhone()
        {
            if (_CurrentAutoSyncItem == null)
            {
                return;
            }
            // Each child goes through Cancel, which acts only on Pending or Transfering children.
            // The session is then emptied and removed from AutoSyncList.
            foreach (var item in _CurrentAutoSyncItem.Children)
            {
                Cancel(item);
            }
            _CurrentAutoSyncItem.Children.Clear();
            AutoSyncList.Remove(_CurrentAutoSyncItem);
            _isAutoSyncOngoing = false;
            RaisePropertyChanged(() => SyncTransferState);
        }

        /// <summary>
        /// 合并另一新上下文
        /// </summary>
        /// <param name="context"></param>
        public void MergeOtherContext(CoreContext context)
        {
            // A null context throws. A context for a different device is ignored.
            if (context == null)
                throw new ArgumentException();

            if (this.ContextID == context.ContextID)
            {
                // Items are appended without removing duplicates, and the other context's receive
                // manager state is merged in.
                ReceiveFileList.AddRange(context.ReceiveFileList);
                SendFileList.AddRange(context.SendFileList);
                receiveManager.MergeFromOther(context.receiveManager);
            }
        }
        #endregion
        public ItemInfoBase GetReceiveItems(string fileId)
        {
            ItemInfoBase item = null;
            lock (l)
            {
                // While a sync runs, the sync session is searched first and ReceiveFileList
                // second. The same FileId found in both resolves to the sync item.
                if (_isAutoSyncOngoing && _CurrentAutoSyncItem != null)
                {
                    item = _CurrentAutoSyncItem.GetItemByID(fileId);
                }
                if (item == null)
                {
                    item = ReceiveFileList.FirstOrDefault(o => o.FileId == fileId);
                }
            }
            return item;
        }

        public void CancelAllOngoingTransferItems()
        {
            lock (l)
            {
                // Only Transfering items and items in an error state are cancelled. Pending items
                // keep their state. ToList takes a snapshot before the states change.
                if (_isAutoSyncOngoing && _CurrentAutoSyncItem != null)
                {
                    var children = _CurrentAutoSyncItem.Children;
                    if (children != null)
                    {
                        children.Where(o => o.State == ItemInfoState.Transfering || o.State == ItemInfoState.SocketError || o.State == ItemInfoState.FileIOError)
                            .ToList().ForEach(o =>
                            {
                                o.State = ItemInfoState.Cancel;
                                receiveManager.Cancel(o);
                            });
                    }
                }

                var sendFileList = SendFileList;
                if (sendFileList != null)
                {
                    sendFileList.Where(o => o.State == ItemInfoState.Transfering || o.State == ItemInfoState.SocketError || o.State == ItemInfoState.FileIOError)
                        .ToList().ForEach(o =>
                        {
                            o.State = ItemInfoState.Cancel;
                            sendManager.Cancel(o);
                        });
                }

                var receiveFileList = ReceiveFileList;
                if (receiveFileList != null)
                {
                    receiveFileList.Where(o => o.State == ItemInfoState.Transfering || o.State == ItemInfoState.SocketError || o.State == ItemInfoState.FileIOError)
                        .ToList().ForEach(o =>
                        {
                            o.State = ItemInfoState.Cancel;
                            receiveManager.Cancel(o);
                        });
                }
            }
        }
        public void UpdateAutoSyncState()
        {
            lock (l)
            {
                if (_isAutoSyncOngoing && _CurrentAutoSyncItem != null)
                {
                    // The sync counts as ongoing while any grandchild is Transfering or Pending.
                    // When it stops, the finish time and a record with a success result are
                    // stored.
                    _isAutoSyncOngoing = _CurrentAutoSyncItem.GetGrandChildren().Any(o =>
                     o.State == ItemInfoState.Transfering
                     || o.State == ItemInfoState.Pending
                     );
                    if (!_isAutoSyncOngoing)
                    {
                        _CurrentAutoSyncItem.SyncFinishedTime = DateTime.Now;
                        var record = _CurrentAutoSyncItem.GetCurrentStatus(AutoSyncResult.success);
                        AutoSyncDataBase.Default.AddRecord(record);
                        foreach (var file in _CurrentAutoSyncItem.GetSyncingChildren())
                        {
                            // Cancelled children keep their state; every other child is shown as
                            // Completed at 100.
                            if (file.State != ItemInfoState.Cancel)
                            {
                                file.State = ItemInfoState.Completed;
                                file.Progress = 100;
                            }
                        }
                        RaisePropertyChanged(() => TargetDeviceLatestAutoSyncRecord);
                        RaisePropertyChanged(() => SyncTransferState);
                        RaisePropertyChanged(() => IsAutoSyncAvailable);
                    }
                }
            }
        }

        public void ExcuetAutoSyncMoveAction(ItemInfoBase item)
        {
            lock (l)
            {
                var fileitem = item as FileItem;
                // Only sync file items under a Move action ask the peer to delete the original at
                // RemoteFullName. AutoSyncProperty must be set when such an item arrives.
                if (fileitem != null && fileitem.IsSyncItem && AutoSyncProperty.Action == AutoSyncActionType.Move)
                {
                    var message = new RemoveMessage(item.RemoteFullName);
                    SocketChannel.SendCommand(message);
                }
            }
        }

        private void CreateLocalizedDirectory(string path)
        {
            // Only a newly created folder gets the localized display name built from the peer's
            // user name; existing folders are left as they are.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                LocalizedResourceNameHelper.SetLocalizedResourceName(path, TargetDevice.UserName);
            }
        }

        #region 方法: 内部处理
        public void UpdateTransferState()
        {
            // The getters recompute on every read, so raising both property changes is enough to
            // refresh bound views.
            RaisePropertyChanged(() => SendTransferState);
            RaisePropertyChanged(() => TransferState);
        }
        private void UpdateSendTransferProgress()
        {
            // Done bytes count Completed, Transfering and failed items. Total bytes count every
            // item that is not cancelled. For example, A with 1000 bytes Completed, B with 1000 of
            // 3000 bytes Transfering and C with 1000 bytes Pending give 2000 * 100 / 5000 = 40.
            var transferedByteCount = SendFileList.Where(o => o.State == ItemInfoState.Completed || o.State == ItemInfoState.FileIOError || o.State == ItemInfoState.SocketError || o.State == ItemInfoState.Transfering).Sum(s => s.TransferBytes);
            var totalByteCount = SendFileList.Where(o => o.State != ItemInfoState.Cancel).Sum(s => s.Length);
            // An empty list, or one with only cancelled items, has a total of 0 and reports 100
            // instead of dividing by zero.
            if (totalByteCount == 0)
            {
                SendProgress = 100;
                return;
            }
            SendProgress = (int)(transferedByteCount * 100 / totalByteCount);
        }
        /// <summary>
        /// 判断当前发送或接收列表中是否有在传输的item
        /// </summary>
        /// <returns></returns>
        private bool IsTransferOngoing()
        {
            // Only Transfering counts here; Pending items are not treated as ongoing.
            if (SendFileList.Any(o => o.State == ItemInfoState.Transfering))
            {
                return true;
            }
            if (ReceiveFileList.Any(o => o.State == ItemInfoState.Transfering))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 添加
        /// </summary>
        private void AddSendItems(IEnumerable<ItemInfoBase> items)
        {
            lock (l)
            {
                SendFileList.AddRange(items);
            }
        }
        private ItemInfoBase GetSendItem(string id)
        {
            // The two lists are searched under separate locks, and the send list wins when both
            // hold the FileId.
            ItemInfoBase result = null;
            lock (l)
            {
                result = SendFileList.FirstOrDefault(o => o.FileId == id);
            }

            if (result != null)
            {
                return result;
            }
            lock (l)
            {
                result = ReceiveFileList.FirstOrDefault(o => o.FileId == id);
            }
            return result;
        }

        private void HandleItemTransferError(ItemInfoBase item)
        {
            // The peer is told before the local state changes. The send manager is then informed
            // of the FileIOError state.
            var message = new TransferErrorMessage(item.FileId, LocalDevice.ID);
            SocketChannel.SendCommand(message);
            item.State = ItemInfoState.FileIOError;
            sendManager.ManagerItemState(item);
            UpdateTransferState();
        }

        private void HandleItemTransferComplete(ItemInfoBase item)
        {
            // Only informs the peer and refreshes the views; the caller has already set the item's
            // state.
            var message = new TransferCompleteMessage(item.FileId, LocalDevice.ID);
            SocketChannel.SendCommand(message);
            UpdateTransferState();
        }

        private bool IsSyncMediaItemExist(FileItem item)
        {
            var fileName = item.Name;
            var parentPath = "";
            // Rebuilds the local path a synced media file would get from its name, media id, the
            // peer's user name and ID, and its MIME type, with an empty parent path. An existing
            // file there means the item is skipped.
            var filePath = FileNamingHelper.RebuildAbsolutePathByMimeType(fileName, item.MediaStoreId, item.Remote?.UserName, item.Remote?.ID, MimeTypeHelper.GetMimeType(fileName), parentPath);
            return File.Exists(filePath);
        }

        private static bool IsPathInsideFolder(string path, string folder)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Both paths are made absolute, and ".." segments are resolved, then given exactly one
            // trailing separator. As a result, folder "docs\a" does not contain "docs\ab", and a
            // path equal to the folder counts as inside. The comparison ignores case.
            var fullFolder = Path.GetFullPath(folder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region 方法: 从网络获取的消息处理
        /// <summary>
        /// Resume请求，手机首先发送文件列表，桌面端resume未发路上的文件
        /// </summary>
        /// <param name="json"></param>
        internal void ResumeMessageHandler(string json)
        {
            // The message body is not read; the request is answered by resending the unfinished
            // receive items.
            ResumeSend();
        }

        internal void ResumeListMessageHandler(string json)
        {
            // A message that cannot be parsed, or that comes from another device, throws.
            var resumeListMsg = json.FromJson<ResumeListMessage>();
            if (resumeListMsg == null || resumeListMsg.ID != ContextID)
            {
                throw new ArgumentException();
            }
            var list = resumeListMsg.Contents;
            if (list != null)
            {
                if (SessionFileList.Count() == 0)
                {
                    currentDateTime = DateTime.Now;
                }
                // Send items stuck in SocketError that had already sent every byte are treated as
                // Completed.
                SendFileList.Where(file => file.State == ItemInfoState.SocketError && file.TransferBytes == file.Length).ToList().ForEach(item =>
                {
                    item.State = ItemInfoState.Completed;
                });//restore completed file
                foreach (var item in list)
                {
                    ItemInfoBase sendItem = null;

                    // Each listed item still in SendFileList goes back to Pending with the byte
                    // count the peer reports, so the send resumes from that offset. Unmatched
                    // entries are still counted in SessionFileList.
                    lock (l)//restore uncompleted files
                    {
                        sendItem = SendFileList.FirstOrDefault(o => o.FileId == item.FileId);
                    }
                    if (sendItem != null)
                    {
                        sendItem.State = ItemInfoState.Pending;
                        sendItem.TransferBytes = item.TransferBytes;
                    }
                    SessionFileList.Add(item);
                }
                if (SessionFileList.Count > 0)
                {
                    sendManager.Send();
                }
                UpdateTransferState();
                // With TotalFileCounts 30 sent as 20 and 10, the list is cleared after the second
                // message.
                if (SessionFileList.Count() == resumeListMsg.TotalFileCounts)
                {
                    SessionFileList.Clear();
                }
            }
        }
        /// <summary>
        /// 连接请求
        /// </summary>
        /// <param name="json"></param>
        internal void ConnectMessageHandler(string json)
        {
            var connectMessage = json.FromJson<ConnectMessage>();
            // TargetDevice must be set before the message arrives, and its current type chooses
            // the branch. In both branches the device is rebuilt from the message and the remote
            // endpoint.
            if (this.TargetDevice.Type == DeviceType.Mobile)
            {
                if (connectMessage != null)
                {
                    this.TargetDevice = Device.FromMessage(connectMessage, this.SocketChannel.RemoteEndPoint);
                    SecureManager secureManager = ServiceLocator.Current.GetInstance<SecureManager>();
                    // A mobile peer is accepted automatically when it is already trusted or when
                    // its random value matches the current mobile random. Otherwise nothing
                    // further happens here.
                    secureManager.MakeTempKeyPermanent(TargetDevice.ID);
                    bool isTrust = false;
                    if (trustDeviceCollection.TrustDevices.Any(d => d.ID == TargetDevice.ID))
                    {
                        isTrust = true;
                    }
                    else if (connectMessage.Random == secureManager.CurrentMobileRandom)
                    {
                        isTrust = true;
                    }
                    if (isTrust)
                    {
                        //设备自动连接
                        _LocalMessenger?.Send<CoreContext>(this, CoreMessageTokens.PeerRequestedToken);
                    }
                }

            }
            else if (this.TargetDevice.Type == DeviceType.Desktop)
            {
                if (connectMessage != null)
                {
                    this.TargetDevice = Device.FromMessage(connectMessage, this.SocketChannel.RemoteEndPoint);
                    //发送AcceptMessage消息
                    var acceptMsg = new AcceptMessage() { ID = LocalDevice.ID, RunToken = LocalDevice.RunToken };
                    SocketChannel.SendCommand(acceptMsg);
                    // The reconnect check runs before State becomes Connected, which is the step
                    // that adds this context to ContextCollection.Default. A reconnecting device
                    // is asked to resume.
                    var needresumeConnection = ContextCollection.Default.IsReconnectedDevice(TargetDevice.ID, TargetDevice.RunToken);
                    //设置本地状态
                    State = ContextState.Connected;
                    if (needresumeConnection)
                    {
                        var resumeMessage = new ResumeMessage() { ID = LocalDevice.ID };
                        SocketChannel.SendCommand(resumeMessage);
                    }
                }
            }

            // Memory figures are taken from any parsed message, whatever the device type.
            if (connectMessage != null && TargetDevice != null)
            {
                TargetDevice.MemoryAvailableSize = connectMessage.AvailableSize;
                TargetDevice.MemoryTotalSize = connectMessage.TotalSize;
            }
        }

        /// <summary>
        /// 连接接受消息
        /// </summary>
        /// <param name="json"></param>
        internal void AcceptMessageHandler(string json)
        {
            var needresumeConnection = false;
            var msg = json.FromJson<AcceptMessage>();
            // An unparsable message still leaves the context Connected, without a resume request
            // and without a RunToken update.
            if (msg != null)
            {
                needresumeConnection = ContextCollection.Default.IsReconnectedDevice(msg.ID, msg.RunToken);
                targetDevice.RunToken = msg.RunToken;
            }
            //设置本地状态
            State = ContextState.Connected;
            if (needresumeConnection)
            {
                var resumeMessage = new ResumeMessage() { ID = LocalDevice.ID };
                SocketChannel.SendCommand(resumeMessage);
            }
        }
        /// <summary>
        /// 连接拒绝消息
        /// </summary>
        /// <param name="json"></param>
        internal void RejectMessageHandler(string json)
        {
            State = ContextState.Rejected;
        }

        /// <summary>
        /// 连接取消消息
        /// </summary>
        /// <param name="json"></param>
        internal void CancelMessageHandler(string json)
        {
            State = ContextState.Canceled;
        }

        internal void DisconnectMessageHandler(string json)
        {
            // The channel is closed before the state changes, and transfers that are running or
            // failed are then cancelled.
            SocketChannel.Close();
            State = ContextState.Disconnected;
            CancelAllOngoingTransferItems();
        }
        /// <summary>
        /// 文件列表
        /// </summary>
        /// <param name="json"></param>
        internal void FileListMessageHandler(string json)
        {
            var fileListMessage = json.FromJson<FileListMessage>();
            if (fileListMessage == null || fileListMessage.ID != ContextID)
            {
                throw new ArgumentException();
            }
            var list = fileListMessage.Contents;
            if (list != null)
            {
                if (SessionFileList.Count() == 0)
                {
                    currentDateTime = DateTime.Now;
                }
                var defaultDir = config.DefaultDir;
                // Each item lands in DefaultDir under the last part of its remote path only. For
                // example, a remote "DCIM/a.jpg" becomes DefaultDir\a.jpg. Items start Pending and
                // are marked as received.
                var fileList = list.Select(o =>
                {
                    var fullName = Path.Combine(defaultDir, Path.GetFileName(o.FullName));
                    if (o.Type == ItemInfoType.File)
                    {
                        return new FileItem(new FileInfo(fullName), o.FileId)
                        {
                            SessionTime = currentDateTime,
                            State = ItemInfoState.Pending,
                            Remote = TargetDevice,
                            Local = LocalDevice,
                            RemoteFullName = o.FullName,
                            Length = o.Length,
                            Root = null,
                            Parent = null,
                            IsReceived = true,
                            MediaStoreId = o.MediaStoreId
                        } as ItemInfoBase;
                    }
                    else
                    {

                        return new DirectoryItem(new DirectoryInfo(fullName), true, o.FileId)
                        {
                            SessionTime = currentDateTime,
                            State = ItemInfoState.Pending,
                            Remote = TargetDevice,
                            Local = LocalDevice,
                            RemoteFullName = o.FullName,
                            Length = o.Length,
                            Root = null,
                            Parent = null,
                            IsReceived = true
                        } as ItemInfoBase;
                    }
                }).ToList();
                // This branch needs a session from StartSyncPhone and expects only files, since
                // each item is cast to FileItem. Files already stored locally are skipped; under a
                // Move action the peer is asked to delete the duplicate.
                if (fileListMessage.IsForAutoSync)
                {
                    var toTransfer = new List<ItemInfoBase>();
                    foreach (var item in fileList)
                    {
                        var fileItem = (FileItem)item;
                        if (IsSyncMediaItemExist(fileItem))
                        {
                            lock (l)
                            {
                                if (_isAutoSyncOngoing && AutoSyncProperty.Action == AutoSyncActionType.Move)
                                {
                                    var message = new RemoveMessage(item.RemoteFullName);
                                    SocketChannel.SendCommand(message);
                                }
                            }
                            continue;
                        }
                        fileItem.IsSyncItem = true;
                        toTransfer.Add(fileItem);
                    }
                    // Skipped files still count toward the total. Once the total is reached, the
                    // session checks for entries without files and hands the syncing children to
                    // FileListReceived.
                    needAutoSyncFileCount += fileList.Count;
                    _CurrentAutoSyncItem.AddChildren(toTransfer.ToList());
                    if (needAutoSyncFileCount == fileListMessage.TotalFileCounts)
                    {
                        _CurrentAutoSyncItem.CheckNoFileChildren();
                        FileListReceived?.Invoke(this, _CurrentAutoSyncItem.GetSyncingChildren());
                    }

                    // Only the files that are not yet stored are requested, using the auto-sync
                    // form of the file-list message.
                    var splitHelper = new FileListSplitHelper(LocalDevice.ID, toTransfer, true);

                    var messages = splitHelper.GetAllFileListMessage();
                    if (messages != null)
                    {
                        messages.ForEach(msg =>
                        {
                            SocketChannel.SendCommand(msg);
                        });
                        UpdateTransferState();
                    }
                    // When every part has arrived and nothing is left to transfer, the sync
                    // finishes at once. For example, 25 announced files that all exist already end
                    // the sync here with a success record.
                    if (needAutoSyncFileCount == fileListMessage.TotalFileCounts && _CurrentAutoSyncItem.GetGrandChildrenLength() == 0)
                    {
                        _isAutoSyncOngoing = false;
                        _CurrentAutoSyncItem.SyncFinishedTime = DateTime.Now;
                        var record = _CurrentAutoSyncItem.GetCurrentStatus(AutoSyncResult.success);
                        AutoSyncDataBase.Default.AddRecord(record);
                        foreach (var file in _CurrentAutoSyncItem.GetSyncingChildren())
                        {
                            file.State = ItemInfoState.Completed;
                            file.Progress = 100;
                        }
                        RaisePropertyChanged(() => TargetDeviceLatestAutoSyncRecord);
                        RaisePropertyChanged(() => SyncTransferState);
                        RaisePropertyChanged(() => IsAutoSyncAvailable);
                    }
                }
                else
                {
                    lock (l)
                    {
                        ReceiveFileList.AddRange(fileList);
                        UpdateTransferState();
                    }

                    // Parts are collected until their count equals TotalFileCounts. For example,
                    // 45 items sent as 20, 20 and 5 raise FileListReceived once, with 45 items,
                    // after the third part.
                    if (fileList.Count() <= fileListMessage.TotalFileCounts)//the whole file list divided into many files
                    {
                        fileList.ForEach(o => SessionFileList.Add(o));
                    }
                    if (SessionFileList.Count() == fileListMessage.TotalFileCounts)//the file list is compelete, not divided.
                    {
                        FileListReceived?.Invoke(this, SessionFileList.ToList());
                        SessionFileList.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// 文件夹数据，移动端不发送文件夹
        /// </summary>
        /// <param name="json"></param>
        internal void FolderDataMessageHandler(string json)
        {
            var folderMsg = json.FromJson<FolderDataMessage>();
            if (folderMsg == null || folderMsg.ID != ContextID)
            {
                throw new ArgumentException();
            }

            ItemInfoBase item = null;

            lock (l)
            {
                // Only folders in ReceiveFileList are handled; an unknown FolderID is ignored.
                item = ReceiveFileList.FirstOrDefault(o => o.FileId == folderMsg.FolderID);
            }


            if (item != null)
            {
                // A desktop peer's folders go under DefaultDir and a phone's under
                // DefaultPhoneFilesPath, joined with the item's name.
                var path = Path.Combine(TargetDevice.Type == DeviceType.Desktop
                                    ? config.DefaultDir
                                    : config.DefaultPhoneFilesPath, item.Name);
                // Subfolders add RelativePath and Name below the root. A result that leaves the
                // root, for example through "..\.." in RelativePath, throws ArgumentException
                // before any folder is created.
                if (!folderMsg.IsRoot)
                {
                    var rootPath = path;
                    path = Path.Combine(path, folderMsg.RelativePath);
                    path = Path.Combine(path, folderMsg.Name);
                    if (!IsPathInsideFolder(path, rootPath))
                    {
                        throw new ArgumentException();
                    }
                }
                FileNamingHelper.CreateHierarchicalDir(path);
                // Only the root message sets the item's local FullName.
                if (folderMsg.IsRoot)
                {
                    item.FullName = path;
                }
                {
                    item.TransferBytes = item.TransferBytes;
                }

                // An item whose transferred bytes equal its length becomes Completed, and any
                // Completed item is reported to the peer, including one that was already Completed
                // before this message.
                if (item.TransferBytes == item.Length)
                {
                    item.State = ItemInfoState.Completed;
                }
                if (item.State == ItemInfoState.Completed)
                {
                    HandleItemTransferComplete(item);
                }
            }
        }

        internal void CancelTransferMessageHandler(string json)
        {
            var cancelMsg = json.FromJson<CancelTransferMessage>();
            // A missing message, or one from another device, throws.
            if (cancelMsg?.ID != ContextID)
            {
                throw new ArgumentException();
            }

            ItemInfoBase item;

            // The receive list is searched first and the send list second, so each list's own
            // manager closes the stream.
            lock (l)
            {
                item = ReceiveFileList.FirstOrDefault(o => o.FileId == cancelMsg.ItemId);
            }

            if (item != null)
            {
                item.State = ItemInfoState.Cancel;
                receiveManager.Cancel(item);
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
                    sendManager.Cancel(item);
                    UpdateTransferState();
                }
            }


            // The acknowledgement is sent whether or not the item was found.
            var msgAck = new PhoneInfoMessage() { ID = LocalDevice.ID };
            SocketChannel.SendCommand(msgAck);
        }

        internal void TransferErrorMessageHandler(string json)
        {
            var transferErrorMsg = json.FromJson<TransferErrorMessage>();
            if (transferErrorMsg?.ID != ContextID)
            {
                throw new ArgumentException();
            }

            ItemInfoBase item = null;

            // The item is marked FileIOError in whichever list holds it; the transfer managers are
            // not informed here.
            lock (l)
            {
                item = ReceiveFileList.FirstOrDefault(o => o.FileId == transferErrorMsg.ItemId);
            }

            if (item != null)
            {
                item.State = ItemInfoState.FileIOError;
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
                    item.State = ItemInfoState.FileIOError;
                    UpdateTransferState();
                }
            }


            var msgAck = new PhoneInfoMessage() { ID = LocalDevice.ID };
            SocketChannel.SendCommand(msgAck);
        }

        internal void PhoneInfoMessageHandler(string json)
        {
            var msg = json.FromJson<PhoneInfoMessage>();
            if (msg == null || msg.ID != ContextID)
            {
                throw new ArgumentException();
            }
            // Refreshes the peer's memory figures shown for TargetDevice.
            TargetDevice.MemoryAvailableSize = msg.AvailableSize;
            TargetDevice.MemoryTotalSize = msg.TotalSize;
        }

        internal void TransferCompleteMessageHandler(string json)
        {
            var transferCompleteMsg = json.FromJson<TransferCompleteMessage>();
            if (transferCompleteMsg?.ID != ContextID)
            {
                throw new ArgumentException();
            }

            ItemInfoBase item = null;

            lock (l)
            {
                // Only the send list is searched, since the peer confirms items it received from
                // this side. The item is set to 100 and Completed, and the send manager is told.
                item = SendFileList.FirstOrDefault(o => o.FileId == transferCompleteMsg.ItemId);
            }

            if (item != null)
            {
                item.Progress = 100;
                item.State = ItemInfoState.Completed;
                sendManager.ManagerItemState(item);
                UpdateTransferState();
            }


            var msgAck = new PhoneInfoMessage() { ID = LocalDevice.ID };
            SocketChannel.SendCommand(msgAck);
        }

        #region private


        /// <summary>
        /// The channel calls this for each chunk it writes. Bytes are added only while the item is
        /// Transfering. For example, Length 4000 with two chunks of 1000 gives 2000 * 100 / 4000 =
        /// 50. A zero length shows 0.
        /// </summary>
        private void NotifyItemTransferChanged(string id, int length)
        {
            ItemInfoBase item = null;

            lock (l)
            {
                item = SendFileList.FirstOrDefault(o => o.FileId == id);
            }

            if (item != null)
            {
                if (item.State == ItemInfoState.Transfering)
                {
                    item.TransferBytes += length;
                    item.Progress = item.Length == 0 ? 0 : (int)(item.TransferBytes * 100 / item.Length);
                }
            }

            // The overall send progress is recomputed even when the id matched no item.
            UpdateSendTransferProgress();
        }

        /// <summary>
        /// The channel asks this before writing data for an id. Only a send item that is still
        /// Transfering gets true, so cancelled, failed or unknown ids stop being sent.
        /// </summary>
        private bool PreCheckItemState(string id)
        {
            ItemInfoBase item = null;

            lock (l)
            {
                item = SendFileList.FirstOrDefault(o => o.FileId == id);
            }

            if (item != null)
            {
                if (item.State == ItemInfoState.Transfering)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion private
        #endregion
        #region PasswordCheck 相关

        private void OnPasswordCheckStateChanged(PasswordCheckState state, object arg2)
        {
            switch (state)
            {
                case PasswordCheckState.PwdRequired:
                    // The peer is shown as a desktop device named by the user name in arg2. The UI
                    // is then asked to handle the request, and the password is entered through
                    // Password.
                    TargetDevice = new Device() { UserName = (string)arg2, Type = DeviceType.Desktop };
                    _LocalMessenger?.Send<CoreContext>(this, CoreMessageTokens.PeerRequestedToken);
                    break;

                case PasswordCheckState.StartPwdCheck:
                    State = ContextState.SecureConnecting;
                    break;

                case PasswordCheckState.VerifyFail:
                    // Clearing the password does not start a new check, because the Password
                    // setter ignores empty values.
                    Password = string.Empty; // 这里会影响前台界面
                    State = ContextState.SecuredVerifyFailed;
                    break;

                case PasswordCheckState.VerifyOK:
                    // In this state arg2 carries the cipher. It is installed on the channel before
                    // the state change, so the initiator's ConnectMessage goes out through the
                    // secured channel.
                    SocketChannel.AesSic = (AesSic)arg2;
                    State = ContextState.SecuredConnected;
                    if (IsConnectionInitiator)
                    {
                        var msg = new ConnectMessage(LocalDevice);
                        SocketChannel.SendCommand(msg);
                    }
                    break;

                case PasswordCheckState.CancelPwdCheck:
                    // A cancelled check means Rejected for the initiator and Canceled for the
                    // other side.
                    if (IsConnectionInitiator)
                    {
                        State = ContextState.Rejected;
                    }
                    else
                    {
                        State = ContextState.Canceled;
                    }
                    break;
            }
        }
        #endregion
        public void BrowseCountResultHandler(string json)
        {
            var msg = json.FromJson<BrowseCountResultMessage>();
            // A missing message, or one from another device, throws.
            if (msg?.ID != this.ContextID)
            {
                throw new ArgumentException();
            }
            if (msg != null)
                PhoneItemsCountReceived?.Invoke(msg.Type, msg.Path, msg.Count);
        }
        public void BrowseItemsResultHandler(string json)
        {
            var message = json.FromJson<BrowseItemsResultMessage>();
            if (message == null || message.ID != ContextID)
            {
                throw new ArgumentException();
            }
            List<PhoneItemInfo> items = new List<PhoneItemInfo>();
            // File and audio pages list files first, then directories. Each name is the last part
            // of the item's full path.
            if (message.Type == BrowseType.Files || message.Type == BrowseType.Audio)
            {
                if (message.FileItems != null && message.FileItems.Count > 0)
                {
                    items.AddRange(message.FileItems.Select(f =>
                    {
                        f.Remote = TargetDevice;
                        f.Local = LocalDevice;
                        f.Name = Path.GetFileName(f.FullName);
                        return new PhoneItemInfo(f, message.Type);
                    }));
                }
                if (message.DirectoryItems != null && message.DirectoryItems.Count > 0)
                {
                    items.AddRange(message.DirectoryItems.Select(d =>
                    {
                        d.Remote = TargetDevice;
                        d.Local = LocalDevice;
                        d.Name = Path.GetFileName(d.FullName);
                        return new PhoneItemInfo(d, message.Type);
                    }));
                }
            }
            else
            {
                // Media pages list files only. Items without a thumbnail are remembered by media
                // id, and one prefetch PullMessage asks for all of their thumbnails.
                if (message.FileItems != null && message.FileItems.Count > 0)
                {
                    var prefetchList = new List<string>();
                    foreach (var f in message.FileItems)
                    {
                        f.Remote = TargetDevice;
                        f.Local = LocalDevice;
                        f.Name = Path.GetFileName(f.FullName);
                        var info = new PhoneItemInfo(f, message.Type);
                        if (!info.HasThumbnail())
                        {
                            prefetchList.Add(f.MediaStoreId);
                            phoneItemInfoDir[f.MediaStoreId] = info;
                        }
                        items.Add(info);
                    }
                    if (prefetchList.Count > 0)
                    {
                        SocketChannel.SendCommand(new PullMessage(LocalDevice.ID, message.Type, prefetchList, true));
                    }
                }
            }
            // The page index is passed back so the view can place the page; the event is raised
            // even when the page is empty.
            PhoneItemsReceived?.Invoke(message.Type, message.Path, message.Index, items);
        }

        public void ThumbnailMessagetHandler(DataMessage msg)
        {
            // The cast throws unless the message is a ThumbnailMessage. Only media ids remembered
            // by BrowseItemsResultHandler are written.
            var message = (ThumbnailMessage)msg;
            if (message?.ID != ContextID)
            {
                throw new ArgumentException();
            }
            if (phoneItemInfoDir.ContainsKey(message.MediaId))
            {
                var item = phoneItemInfoDir[message.MediaId];

                if (item != null)
                {
                    if (!string.IsNullOrEmpty(item.DefaultThumbnail))
                    {
                        if (File.Exists(item.DefaultThumbnail))
                        {
                            // Any old file is deleted first because FileMode.CreateNew fails when
                            // the file exists. The buffer is sized to the thumbnail, and
                            // WriteThrough pushes the data to disk.
                            File.Delete(item.DefaultThumbnail);
                        }
                        using (var fs = new FileStream(item.DefaultThumbnail, FileMode.CreateNew, FileAccess.Write, FileShare.Read, message.Thumbnail.Length, FileOptions.Asynchronous | FileOptions.WriteThrough))
                        {
                            fs.Write(message.Thumbnail, 0, message.Thumbnail.Length);

                        }
                        // The item reloads its image and the id is forgotten, so a repeated
                        // thumbnail for the same id is ignored. An item with an empty
                        // DefaultThumbnail stays in the map.
                        item.UpdateThumbnail();
                        phoneItemInfoDir.Remove(message.MediaId);
                    }
                }
            }
        }
        public void UnpairMessageHandler(string json)
        {
            var message = json.FromJson<UnpairMessage>();
            if (message?.ID != ContextID)
            {
                throw new ArgumentException();
            }
            // The channel is closed, the peer is removed from the trusted devices, and the context
            // is marked Disconnected.
            this.SocketChannel.Close();
            trustDeviceCollection.Remove(TargetDevice.ID);
            State = ContextState.Disconnected;
        }

        private void OnSocketFaulted()
        {
            // Failed is set first, which drops AutoSyncProperty. Pending and Transfering items in
            // all three lists then become SocketError, the state that ResumeSend and
            // ResumeListMessageHandler later revive.
            State = ContextState.Failed;
            lock (l)
            {
                SendFileList.ForEach(o =>
                {
                    if (o.State == ItemInfoState.Pending || o.State == ItemInfoState.Transfering)
                    {
                        o.State = ItemInfoState.SocketError;
                        sendManager.ManagerItemState(o);
                    }
                });
                ReceiveFileList.ForEach(o =>
                {
                    if (o.State == ItemInfoState.Pending || o.State == ItemInfoState.Transfering)
                    {
                        o.State = ItemInfoState.SocketError;
                        receiveManager.ManagerItemState(o);
                    }
                });
                // The children of every sync session in AutoSyncList are marked, not only those of
                // the current session.
                AutoSyncList.ForEach(o =>
                {
                    o.Children.ForEach(c =>
                    {
                        if (c.State == ItemInfoState.Pending || c.State == ItemInfoState.Transfering)
                        {
                            c.State = ItemInfoState.SocketError;
                            receiveManager.ManagerItemState(c);
                        }
                    });
                });
            }
        }
        #endregion
        /// <summary>
        /// 日志输出
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
