/*
 * Manages one active connection with a peer device and the transfers over it, with the connection
 * held in Current. A connection starts either by setting ConnectDevice, which creates, connects
 * and PIN-protects a context, or by an incoming PeerRequested event that is accepted or rejected.
 * While a context is current, its State changes drive the connection lifecycle and its
 * FileListReceived events feed the transfer list. Commands send local files, pull selected phone
 * items, browse phone folders, cancel or open items, and save or load auto-sync settings per
 * device. User confirmations go out as messenger messages that carry callbacks, and those
 * callbacks finish or cancel the pending action.
 */
namespace Connect2.ViewModels
{
    #region Using Directives

    using CommandLine.Infrastructure;
    using Connect2.Foundation.Metrics;
    using Connect2.Models;
    using Connect2.Models.Core;
    using Connect2.Models.Discovery;
    using Connect2.Resources;
    using Connect2.Resources.Strings;
    using Connect2.Security;
    using Connect2.Util;
    using Connect2.Views;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using GalaSoft.MvvmLight.Threading;
    using CommonServiceLocator;
    using Microsoft.Win32;
    using NLog;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Data;

    #endregion

    /// <summary>
    /// Holds at most one current context at a time, and Source lists every transfer item added
    /// during its lifetime.
    /// </summary>
    public class ConnectionViewModel : ViewModelBase
    {
        #region Private Fields

        private IDiscovery discovery;

        private ISharable sharable;

        private IAutoSyncCollection autoSyncCollection;

        private Device connectDevice;

        private CoreContext current;

        private RelayCommand unpair;

        private RelayCommand disconnect;

        private RelayCommand selectFiles;

        private RelayCommand sync;

        private RelayCommand saveSyncSetting;

        private RelayCommand loadSyncSetting;

        private RelayCommand<IEnumerable<string>> dropFile;

        private RelayCommand<ItemInfoBase> cancelItem;

        private RelayCommand<ItemInfoBase> openItem;
        private RelayCommand<IList> pullPhoneItem;
        private RelayCommand<PhoneItemInfo> enterFolder;
        private RelayCommand moveUp;
        private SecureManager secureManager;
        /// <summary>
        /// Counts failed PIN verifications on the context this side initiated. It is reset whenever
        /// Current changes, and reaching three cancels the connection.
        /// </summary>
        private int checkPinCount;
        /// <summary>
        /// Backing fields for the auto-sync settings shown in the view, stored per target device by
        /// SaveSyncSetting.
        /// </summary>
        private AutoSyncKindType kinds;
        private AutoSyncActionType action;
        MetricManager metricManager;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Wires the peer-request handler and builds the grouped transfer list; nothing connects
        /// until ConnectDevice is set or a peer request arrives.
        /// </summary>
        public ConnectionViewModel(IDiscovery discovery, ISharable sharable, SecureManager secureManager,
                                   IAutoSyncCollection autoSyncCollection, MetricManager metircManager)
        {
            this.discovery = discovery;
            this.sharable = sharable;
            this.secureManager = secureManager;
            this.autoSyncCollection = autoSyncCollection;

            // Incoming connection requests from any device reach Sharable_PeerRequested, which
            // decides whether they may replace or join the current context.
            this.sharable.PeerRequested += this.Sharable_PeerRequested;

            metricManager = metircManager;

            Source = new ObservableCollection<ItemInfoBase>();
            Items = new CollectionViewSource();
            Items.Source = this.Source;
            // Grouping by SessionTime puts each send or pull batch together, because every item in
            // a batch is stamped with the same timestamp; the null-conditional skips grouping if
            // no view was created.
            Items.View?.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ItemInfoBase.SessionTime)));
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Moves the PropertyChanged and FileListReceived handlers from the old context to the new
        /// one, so only the current context's events are ever handled.
        /// </summary>
        public CoreContext Current
        {
            get
            {
                return this.current;
            }

            set
            {
                if (this.current != value)
                {
                    if (this.current != null)
                    {
                        this.current.PropertyChanged -= this.ContextPropertyChanged;
                        this.current.FileListReceived -= OnFileListReceived;
                    }

                    this.current = value;
                    // A new or cleared context starts with a fresh count of three PIN attempts.
                    this.checkPinCount = 0;

                    this.RaisePropertyChanged("Current");

                    if (this.current != null)
                    {
                        this.current.PropertyChanged += this.ContextPropertyChanged;
                        this.current.FileListReceived += OnFileListReceived;
                    }
                }
            }
        }

        /// <summary>
        /// Set returns true only when the value actually changes, so assigning the same device
        /// twice does not reconnect. Assigning null, as the state handlers do, only clears it and
        /// starts nothing.
        /// </summary>
        public Device ConnectDevice
        {
            get
            {
                return this.connectDevice;
            }

            set
            {
                if (this.Set(() => ConnectDevice, ref connectDevice, value))
                {
                    if (value != null)
                    {
                        Connect(value);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread: it creates a context for the device, attaches a freshly generated
        /// PIN, connects, and then sends a Connecting message whose callback can cancel the
        /// attempt.
        /// </summary>
        private void Connect(Device connectDevice)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                var device = o as Device;
                if (device != null)
                {
                    // Assigning through the property subscribes to the new context's events before
                    // Connect runs, so no state change from the connect is missed.
                    this.Current = sharable.Initialize(device);
                    Current.Password = secureManager.GeneratePIN();
                    sharable.Connect(Current);

                    // Whoever handles the Connecting message calls this callback; a false result
                    // cancels the pending connection unless Current was cleared in the meantime.
                    var message = new NotificationMessageAction<bool>(device, null, result =>
                    {
                        if (!result && Current != null)
                        {
                            sharable.CancelConnect(Current);
                        }
                    });

                    MessengerInstance.Send(message, Tokens.Connecting);
                }
            }, connectDevice);
        }

        public CollectionViewSource Items { get; set; }

        public ObservableCollection<ItemInfoBase> Source { get; set; }

        /// <summary>
        /// Created by BrowsePhone for the current context; its RelativePathFilter is the phone
        /// folder being browsed, with null meaning the top level.
        /// </summary>
        public VirtualCollectionView BrowseView { get; set; }

        /// <summary>
        /// Filled by LoadSyncSetting and saved by SaveSyncSetting; setting it raises change
        /// notification only when the value differs.
        /// </summary>
        public AutoSyncKindType Kinds
        {
            get
            {
                return kinds;
            }
            set
            {
                Set(() => this.Kinds, ref kinds, value);
            }
        }

        public AutoSyncActionType Action
        {
            get
            {
                return action;
            }
            set
            {
                Set(() => Action, ref action, value);
            }
        }

        #endregion

        #region Command Properties

        /// <summary>
        /// Starts a manual auto-sync run on the current context, tagged as ManualSync; with no
        /// context it does nothing.
        /// </summary>
        public RelayCommand Sync
        {
            get
            {
                return this.sync
                        ?? (this.sync =
                            new RelayCommand(
                                () =>
                                {
                                    if (Current != null)
                                    {
                                        sharable.StartAutoSync(Current, MetricManager.SyncType.ManualSync);
                                    }
                                }));
            }
        }

        /// <summary>
        /// Stores the current Action and Kinds under the target device's ID; AddOrUpdate means one
        /// entry per device, and a later save replaces it.
        /// </summary>
        public RelayCommand SaveSyncSetting
        {
            get
            {
                return saveSyncSetting
                    ?? (saveSyncSetting =
                        new RelayCommand(() =>
                        {
                            if (Current != null)
                            {
                                autoSyncCollection.AddOrUpdate(new AutoSyncProperty { ID = Current.TargetDevice.ID, Action = this.Action, Kinds = this.kinds });
                            }
                        }));
            }
        }

        /// <summary>
        /// Restores the stored settings for the target device; when none are stored, Action and
        /// Kinds keep their present values.
        /// </summary>
        public RelayCommand LoadSyncSetting
        {
            get
            {
                return loadSyncSetting
                    ?? (loadSyncSetting =
                        new RelayCommand(() =>
                        {
                            if (Current != null)
                            {
                                var property = autoSyncCollection.Get(Current.TargetDevice.ID);
                                if (property != null)
                                {
                                    this.Action = property.Action;
                                    this.Kinds = property.Kinds;
                                }
                            }
                        }));
            }
        }




        /// <summary>
        /// Asks for confirmation through a Disconnected message carrying the device type, which is
        /// null when there is no context. Unpair runs only on a true result and while a context
        /// still exists.
        /// </summary>
        public RelayCommand Unpair
        {
            get
            {
                return this.unpair
                       ?? (this.unpair =
                           new RelayCommand(
                               () =>
                               {
                                   var message = new NotificationMessageAction<bool>(Current?.TargetDevice.Type, null, result =>
                                   {
                                       if (result && Current != null)
                                       {
                                           this.sharable.Unpair(this.Current);
                                       }
                                   });

                                   MessengerInstance.Send(message, Tokens.Disconnected);
                               }));
            }
        }

        /// <summary>
        /// Uses the same confirmation message and token as Unpair; only the action taken on a true
        /// result differs.
        /// </summary>
        public RelayCommand Disconnect
        {
            get
            {
                return this.disconnect
                       ?? (this.disconnect =
                           new RelayCommand(
                               () =>
                               {
                                   var message = new NotificationMessageAction<bool>(Current?.TargetDevice.Type, null, result =>
                                   {
                                       if (result && Current != null)
                                       {
                                           this.sharable.Disconnect(this.Current);
                                       }
                                   });

                                   MessengerInstance.Send(message, Tokens.Disconnected);
                               }));
            }
        }


        /// <summary>
        /// Lets the user pick one or more files, starting in the Personal folder. Files are sent
        /// only when the dialog returns true with at least one path.
        /// </summary>
        public RelayCommand SelectFiles
        {
            get
            {
                return selectFiles
                    ?? (selectFiles = new RelayCommand(() =>
                        {
                            OpenFileDialog dlg = new OpenFileDialog();
                            dlg.RestoreDirectory = false;
                            dlg.Multiselect = true;
                            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                            var result = dlg.ShowDialog();
                            if (result == true)
                            {
                                var paths = dlg.FileNames;
                                if (paths != null && paths.Any())
                                    SendFiles(dlg.FileNames.ToList());
                            }
                        }));
            }
        }

        /// <summary>
        /// Passes dropped paths straight to SendFiles, which treats each one as a file or, failing
        /// that, as a folder.
        /// </summary>
        public RelayCommand<IEnumerable<string>> DropFile
        {
            get
            {
                return dropFile
                       ?? (dropFile =
                           new RelayCommand<IEnumerable<string>>(
                               (paths) =>
                               {
                                   SendFiles(paths);
                               }));
            }
        }

        /// <summary>
        /// Performs the cancel on a pool thread instead of the calling thread; if Current is null
        /// by then, nothing happens.
        /// </summary>
        public RelayCommand<ItemInfoBase> CancelItem
        {
            get
            {
                return this.cancelItem
                       ?? (this.cancelItem =
                           new RelayCommand<ItemInfoBase>(
                               (item) =>
                               {
                                   ThreadPool.QueueUserWorkItem(o =>
                                    {
                                        this.Current?.Cancel(item);
                                    });
                               }));
            }
        }

        /// <summary>
        /// Opens Explorer with the item selected. Forward slashes become backslashes, so
        /// "C:/a/b.txt" yields the argument /select,"C:\a\b.txt". Any exception from building the
        /// path or starting the process is swallowed.
        /// </summary>
        public RelayCommand<ItemInfoBase> OpenItem
        {
            get
            {
                return this.openItem
                       ?? (this.openItem =
                           new RelayCommand<ItemInfoBase>(
                               (item) =>
                               {
                                   try
                                   {
                                       if (item == null)
                                       {
                                           return;
                                       }

                                       string filePath = $"/select,\"{item.FullName.Replace("/", @"\")}\"";

                                       Process.Start("explorer", filePath);
                                   }
                                   catch { }
                               }));
            }
        }

        /// <summary>
        /// Pulls the selected phone items into the default folder. It needs both a context and a
        /// browse view, refuses when local space is short, and otherwise lists the items as pending
        /// before starting the pull.
        /// </summary>
        public RelayCommand<IList> PullPhoneItem
        {
            get
            {
                return pullPhoneItem
                       ?? (pullPhoneItem =
                           new RelayCommand<IList>(
                               (list) =>
                               {
                                   if (Current != null && BrowseView != null)
                                   {
                                       if (HaveEnoughSpace(list) == false)
                                       {
                                           // Builds the warning from the default folder's drive
                                           // letter; a DefaultDir of "d:\Downloads" gives "D",
                                           // shown after the localized local-disk label.
                                           string path = ServiceLocator.Current.GetInstance<Configuration>().DefaultDir.Substring(0, 1).ToUpper();
                                           path = Dialog.LocalDisk + " " + path;

                                           MessengerInstance.Send<string>(path, Tokens.NoEnoughFreeSpace);
                                           return;
                                       }
                                       
                                       MessengerInstance.Send<NavigateMenuType>(NavigateMenuType.AllTransfers);

                                       var selectedItems = new List<PhoneItemInfo>();
                                       DateTime st = DateTime.Now;
                                       // Each element is cast to PhoneItemInfo, so a list holding
                                       // other types throws InvalidCastException here.
                                       foreach (PhoneItemInfo p in list)
                                       {
                                           selectedItems.Add(p);

                                           // One shared timestamp keeps the whole pull in a single
                                           // group of the transfer list.
                                           p.ItemInfo.SessionTime = st;
                                           p.ItemInfo.State = ItemInfoState.Pending;
                                           this.Source.Insert(0, p.ItemInfo);
                                       }
                                       this.Items.View?.Refresh();

                                       // The pull uses the browse view's current type and folder
                                       // filters together with the selected items.
                                       Current.Pull(selectedItems.Select(p => p.ItemInfo), BrowseView.FileTypeFilter, BrowseView.RelativePathFilter);
                                   }
                               }));
            }
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Looks up the drive whose Name equals the default folder's drive letter plus ":\" and
        /// compares its free space with the total length of the selected items. It returns true
        /// only when free space is strictly greater. Any exception is logged and counts as not
        /// enough.
        /// </summary>
        private bool HaveEnoughSpace(IList list)
        {
            try
            {
                var path = ServiceLocator.Current.GetInstance<Configuration>().DefaultDir.Substring(0, 1).ToUpper();
                long localFreeSpace = 0;
                path = path + @":\";

                var driveArray = DriveInfo.GetDrives();
                foreach (var drive in driveArray)
                {
                    // If no drive matches, free space stays 0 and the check fails, even for an
                    // empty selection whose total is 0.
                    if (drive.Name == path)
                    {
                        localFreeSpace = drive.TotalFreeSpace;
                        break;
                    }
                }

                long selectListSpace = 0;
                foreach (PhoneItemInfo p in list)
                {
                    selectListSpace += p.ItemInfo.Length;
                }

                // Example: 10 GB free against a 10 GB selection returns false, because equality is
                // not enough.
                if (localFreeSpace > selectListSpace)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.Error, ex.Message);
            }
            
            return false;
        }

        public RelayCommand<PhoneItemInfo> EnterFolder
        {
            get
            {
                return enterFolder
                       ?? (enterFolder =
                           new RelayCommand<PhoneItemInfo>(
                               OnEnterFolder));
            }
        }
        /// <summary>
        /// Descends into a phone folder by appending its name to RelativePathFilter; items that are
        /// not directories are ignored. Starting from null, entering DCIM and then Camera gives
        /// "DCIM" and then "DCIM\Camera".
        /// </summary>
        private void OnEnterFolder(PhoneItemInfo phoneItem)
        {
            if (phoneItem != null)
            {
                if (phoneItem.ItemInfo?.Type == ItemInfoType.Directory)
                {
                    BrowseView.RelativePathFilter = BrowseView.RelativePathFilter == null ? phoneItem.ItemInfo.Name : Path.Combine(BrowseView.RelativePathFilter, phoneItem.ItemInfo.Name);
                }
            }
        }

        /// <summary>
        /// Drops the last path segment from the filter: "DCIM\Camera" becomes "DCIM", and "DCIM"
        /// (no separator) becomes null, the top level.
        /// </summary>
        public RelayCommand MoveUp
        {
            get
            {
                return this.moveUp
                       ?? (this.moveUp =
                           new RelayCommand(
                               () =>
                               {
                                   if (BrowseView.RelativePathFilter?.Contains(Path.DirectorySeparatorChar) == true)
                                   {
                                       BrowseView.RelativePathFilter = BrowseView.RelativePathFilter.Substring(0, BrowseView.RelativePathFilter.LastIndexOf(Path.DirectorySeparatorChar));
                                   }
                                   else
                                   {
                                       BrowseView.RelativePathFilter = null;
                                   }
                               }));
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// On the UI thread, replaces BrowseView with a new view over the current context's phone
        /// items and then navigates to the browse page.
        /// </summary>
        public void BrowsePhone()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                BrowseView = new VirtualCollectionView(new PhoneItemInfoProvider(Current));
                NavigationHelper.Navigate(UriBase.GetPage("BrowsePhone"));
            });

        }
        #endregion

        #region Methods

        /// <summary>
        /// Turns each path into a transfer item, checks space on a mobile target, lists the items,
        /// and sends them. Current must be set; the method reads it without a null check.
        /// </summary>
        private void SendFiles(IEnumerable<string> paths)
        {
            // One timestamp for the whole batch, so the items group together in the transfer list.
            DateTime st = DateTime.Now;
            List<ItemInfoBase> items = new List<ItemInfoBase>();
            foreach (var path in paths)
            {
                // A path is first tried as a file; when no file exists there, it is rebuilt as a
                // directory item.
                ItemInfoBase item = new FileItem(new FileInfo(path.ToString()), null);
                if (item.Exists)
                {
                    // Existing items become top-level entries: their length is taken from disk and
                    // parent, root and relative path are cleared.
                    item.Length = item.ActualLength;
                    item.Parent = null;
                    item.Root = null;
                    item.RelativePath = string.Empty;
                }
                else // is folder
                {
                    item = new DirectoryItem(path.ToString());
                    if (item.Exists)
                    {
                        item.Length = item.ActualLength;
                        item.Parent = null;
                        item.Root = null;
                        item.RelativePath = string.Empty;
                    }
                }

                // Every item is bound to this connection's two devices and starts as Pending.
                item.Remote = Current.TargetDevice;
                item.Local = Current.LocalDevice;
                item.SessionTime = st;
                item.State = ItemInfoState.Pending;
                items.Add(item);
            }

            if (Current.TargetDevice.Type == DeviceType.Mobile)//enough free space or not
            {
                // A mobile target must have strictly more available memory than the batch; for
                // example, 500 MB of items against 500 MB available is refused. Nothing is listed
                // or sent, and the user name goes out with the warning.
                if (items.Sum(f => f.Length) >= Current.TargetDevice.MemoryAvailableSize)
                {
                    MessengerInstance.Send<string>(Current.TargetDevice.UserName, Tokens.NoEnoughFreeSpace);
                    return;
                }
            }

            // Listed only once they go out. Inserting at index 0 keeps the newest transfers at the
            // top of the list.
            items.ForEach(item => this.Source.Insert(0, item));
            Items.View?.Refresh();

            Current.Send(items);
        }

        /// <summary>
        /// Handles a peer's request. It is taken only when there is no current context or the
        /// request comes from the same device ID; any other request is rejected at once.
        /// </summary>
        private void Sharable_PeerRequested(CoreContext context)
        {
            if (this.current == null || this.current.TargetDevice?.ID == context.TargetDevice?.ID)
            {
                // Assigning through the property subscribes to the requesting context before it is
                // accepted or confirmed.
                this.Current = context;
                
                if (this.current?.TargetDevice?.Type == DeviceType.Desktop)//PC connect
                {
                    // A desktop peer needs the user's answer. A false result rejects the request
                    // and clears Current, which also unsubscribes from that context.
                    var message = new NotificationMessageAction<bool>(this.connectDevice, current?.TargetDevice?.UserName, result =>
                     {
                         if (!result && Current != null)
                         {
                             sharable.Reject(Current);
                             Current = null;
                         }
                     });

                    this.MessengerInstance.Send(message, Tokens.ConnectingRequest);
                }
                else if (this.current?.TargetDevice?.Type == DeviceType.Mobile)//Phone connect
                {
                    // A phone peer is accepted without asking; a version check follows only to
                    // warn the user.
                    this.sharable.Accept(Current);
                    try
                    {
                        Version current = new Version(this.current?.LocalDevice.AppVersion.ToString(3));
                        Version target = new Version(this.current?.TargetDevice.AppVersion.ToString(3));
                        if (current.Equals(target) == false)
                        {
                            // The payload is true when the peer's version is newer than the local
                            // one and false when it is older.
                            MessengerInstance.Send((target > current), Tokens.DifferentVersionAccepted);
                        }
                    }
                    catch
                    {
                        MessengerInstance.Send(false, Tokens.DifferentVersionAccepted);
                    }
                }
            }
            else
            {
                this.sharable.Reject(context);
            }
        }

        /// <summary>
        /// Marshals onto the UI thread because Source is bound to the view. Inserting each item at
        /// index 0 reverses the received order: [a, b, c] appears top-down as c, b, a.
        /// </summary>
        private void OnFileListReceived(CoreContext context, List<ItemInfoBase> items)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                items.ForEach(item =>
                {
                    Source.Insert(0, item);
                });

                this.Items.View?.Refresh();
            });
        }

        /// <summary>
        /// Reacts only to State changes of the current context; events from any other context are
        /// ignored.
        /// </summary>
        private void ContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            CoreContext context = sender as CoreContext;
            if (context != null && context == this.current)
            {
                if (e.PropertyName == "State")
                {
                    var state = context.State;

                    if (state == ContextState.SecuredVerifyFailed)
                    {
                        // Only the side that started the connection counts PIN failures; the third
                        // one cancels the connection, clears both Current and ConnectDevice, and
                        // notifies the view.
                        if (context.IsConnectionInitiator)
                        {
                            this.checkPinCount++;
                            if (this.checkPinCount >= 3)
                            {
                                this.sharable.CancelConnect(this.Current);
                                this.Current = null;
                                // Clearing ConnectDevice lets a later selection of the same device
                                // start a new connection, since Set ignores unchanged values.
                                this.ConnectDevice = null;

                                this.MessengerInstance.Send((string)null, Tokens.CancelConnect);
                            }
                        }
                    }
                    else if (state == ContextState.Canceled)
                    {
                        // The side that received the request is told the other side canceled; both
                        // sides drop the context.
                        if (!context.IsConnectionInitiator)
                        {
                            MessengerInstance.Send((string)null, Tokens.CancelConnectRequest);
                        }
                        this.Current = null;
                        this.ConnectDevice = null;
                    }
                    else if (state == ContextState.Rejected)
                    {
                        if (context.IsConnectionInitiator)
                        {
                            // The initiator shows the rejection, and whatever the callback's
                            // result, the context and device are cleared on a pool thread.
                            var message = new NotificationMessageAction<bool>(context, context.TargetDevice?.UserName, result =>
                            {
                                ThreadPool.QueueUserWorkItem(status =>
                                {
                                    this.Current = null;
                                    this.ConnectDevice = null;
                                });
                            });

                            this.MessengerInstance.Send(message, Tokens.Rejected);
                        }
                    }
                    else if (state == ContextState.Connected)
                    {
                        // Once connected, the device selection is cleared, discovery broadcasting
                        // stops, and auto-sync is enabled for this context.
                        this.ConnectDevice = null;
                        this.MessengerInstance.Send(ContextState.Connected);
                        discovery.StopBroadcasting();

                        this.sharable.EnableAutoSync(this.Current);
                    }
                    else if (state == ContextState.Disconnected || state == ContextState.Failed)
                    {
                        // The final state is forwarded before Current is cleared, and broadcasting
                        // resumes so the device can be discovered again.
                        this.MessengerInstance.Send(context.State);
                        this.Current = null;
                        this.ConnectDevice = null;
                        this.discovery.StartBroadcast();
                    }

                }
            }
        }
        #endregion
    }
}
