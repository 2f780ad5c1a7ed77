/*
 * Drives one peer session at a time. Picking a device through ConnectDevice asks the sharable
 * service for a CoreContext, gives it a PIN and connects. An incoming request from PeerRequested
 * is taken only while no session is active. The Current setter moves the PropertyChanged and
 * FileListReceived subscriptions to the new context, so ContextPropertyChanged reacts to that
 * context's State changes by sending navigation and dialog messages, tearing the session down and
 * switching discovery broadcasting. Commands send local files or pull phone items into Source,
 * grouped by SessionTime, and browse phone folders by editing BrowseView.RelativePathFilter.
 */
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Discovery;
using Connect2.Security;
using Connect2.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Data;

namespace Connect2.ViewModels
{
    public class ConnectionViewModel : ViewModelBase
    {
        /// <summary>
        /// {0} takes a page name, so "Transfer" gives
        /// "/Connect2;component/Views/Pages/TransferPage.xaml".
        /// </summary>
        private const string PageUriTemplate = "/Connect2;component/Views/Pages/{0}Page.xaml";

        private IDiscovery discovery;
        private ISharable sharable;
        private Device connectDevice;
        private CoreContext current;
        private RelayCommand cancelConnect;
        private RelayCommand rejectConnect;
        private RelayCommand selectFolderAndFile;
        private RelayCommand browsePhone;
        private RelayCommand<ItemInfoBase> cancelItem;
        private RelayCommand<ItemInfoBase> openItem;
        private RelayCommand<IList> pullPhoneItem;
        private RelayCommand<PhoneItemInfo> enterFolder;
        private RelayCommand moveUp;

        private SecureManager secureManager;
        private FileDialogExtension fileDialogExtension;
        /// <summary>
        /// Counts SecuredVerifyFailed states seen by the initiator on the current context; the
        /// Current setter resets it to 0 whenever the context changes.
        /// </summary>
        private int checkPinCount;

        public ConnectionViewModel(IDiscovery discovery, ISharable sharable, SecureManager secureManager, FileDialogExtension fileDialogExtension)
        {
            this.discovery = discovery;
            this.sharable = sharable;
            this.secureManager = secureManager;
            this.fileDialogExtension = fileDialogExtension;

            this.sharable.PeerRequested += Sharable_PeerRequested;

            Source = new ObservableCollection<ItemInfoBase>();
            Items = new CollectionViewSource();
            Items.Source = Source;
            // View can be null, hence the null check. Grouping by SessionTime makes each batch
            // that shares one timestamp show as a single group.
            Items.View?.GroupDescriptions.Add(new PropertyGroupDescription("SessionTime"));
        }

        public CoreContext Current
        {
            get
            {
                return current;
            }
            private set
            {
                if (current != value)
                {
                    // The handlers come off the old context before the swap, so a replaced context
                    // no longer feeds ContextPropertyChanged or adds received files to Source.
                    if (current != null)
                    {
                        current.PropertyChanged -= ContextPropertyChanged;
                        current.FileListReceived -= OnFileListReceived;
                    }
                    current = value;
                    checkPinCount = 0;
                    RaisePropertyChanged("Current");
                    if (current != null)
                    {
                        current.PropertyChanged += ContextPropertyChanged;
                        current.FileListReceived += OnFileListReceived;
                    }
                }
            }
        }
        public Device ConnectDevice
        {
            get
            {
                return connectDevice;
            }
            set
            {
                // A null value only clears the field and does not cancel anything. A non-null
                // value is also dropped when no connect is pending but a context exists, for
                // example an adopted incoming request or a connected session, because
                // ContextState.Connected clears ConnectDevice while keeping Current.
                if (value == null || (connectDevice == null && current != null))
                {
                    connectDevice = null;
                    RaisePropertyChanged("ConnectDevice");
                    return;
                }
                if (connectDevice != null)
                {
                    // Choosing another device while a connect is pending cancels the earlier
                    // attempt, but only when current still targets that earlier device.
                    if (connectDevice.ID == current?.TargetDevice?.ID)
                    {
                        sharable.CancelConnect(current);
                    }
                }
                connectDevice = value;
                // Current is set before Connect, so the state handlers are already subscribed when
                // the connection starts reporting. The PIN is set on the context before Connect as
                // well.
                Current = sharable.Initialize(connectDevice);
                current.Password = secureManager.GeneratePIN();
                sharable.Connect(current);
                MessengerInstance.Send<string>(null, "ConnectingToken");
            }
        }
        public CollectionViewSource Items
        {
            get;
            set;
        }
        public ObservableCollection<ItemInfoBase> Source
        {
            get;
            set;
        }
        public VirtualCollectionView BrowseView
        {
            get;
            set;
        }

        public RelayCommand CancelConnect
        {
            get
            {
                return cancelConnect ?? (cancelConnect = new RelayCommand(() =>
                {
                    if (current != null)
                    {
                        // The cancel is sent first. After Current is cleared, the ConnectDevice
                        // assignment takes the null branch and only clears the field, so no second
                        // cancel is issued.
                        sharable.CancelConnect(current);
                        Current = null;
                        ConnectDevice = null;
                    }
                }));
            }
        }
        public RelayCommand RejectConnect
        {
            get
            {
                return rejectConnect ?? (rejectConnect = new RelayCommand(() =>
                {
                    if (current != null)
                    {
                        // Unlike CancelConnect, this leaves ConnectDevice unchanged.
                        sharable.Reject(current);
                        Current = null;
                    }
                }));
            }
        }

        public RelayCommand SelectFolderAndFile
        {
            get
            {
                return selectFolderAndFile ?? (selectFolderAndFile = new RelayCommand(() =>
                {
                    bool isSelected = fileDialogExtension.OpenFileDialog();
                    // Returns when the dialog is dismissed, there is no session, or nothing was
                    // selected.
                    if (!isSelected || current == null || fileDialogExtension.Items.Any() == false)
                    {
                        return;
                    }
                    MessengerInstance.Send<Uri>(new Uri(string.Format(PageUriTemplate, "Transfer"), UriKind.RelativeOrAbsolute), "NavigationToken");
                    current.Send(fileDialogExtension.Items);
                    // One timestamp is shared by the whole batch, so all these files fall into one
                    // SessionTime group in Items.
                    DateTime now = DateTime.Now;
                    foreach (var item in fileDialogExtension.Items)
                    {
                        item.Remote = current.TargetDevice;
                        item.Local = current.localDevice;
                        item.SessionTime = now;
                        item.State = ItemInfoState.Pending;
                        Source.Add(item);
                    }

                }));
            }
        }
        public RelayCommand BrowsePhone
        {
            get
            {
                return browsePhone ?? (browsePhone = new RelayCommand(() =>
                {
                    // A fresh provider is built for each browse and bound to whatever context is
                    // current at that moment.
                    BrowseView = new VirtualCollectionView(new PhoneItemInfoProvider(current));
                    MessengerInstance.Send<Uri>(new Uri(string.Format(PageUriTemplate, "BrowsePhone"), UriKind.RelativeOrAbsolute), "NavigationToken");
                }));
            }
        }
        public RelayCommand<ItemInfoBase> CancelItem
        {
            get
            {
                return cancelItem ?? (cancelItem = new RelayCommand<ItemInfoBase>((ItemInfoBase item) =>
                {
                    current?.Cancel(item);
                }));
            }
        }
        public RelayCommand<ItemInfoBase> OpenItem
        {
            get
            {
                return openItem ?? (openItem = new RelayCommand<ItemInfoBase>((ItemInfoBase item) =>
                {
                    try
                    {
                        if (item == null)
                        {
                            return;
                        }
                        // Forward slashes become backslashes, so "C:/a/b.txt" gives
                        // /select,"C:\a\b.txt" and Explorer opens with that file highlighted. The
                        // empty catch means a failure here never leaves the command.
                        string argument = string.Format("/select,\"{0}\"", item.FullName.Replace("/","\\"));
                        System.Diagnostics.Process.Start("explorer", argument);
                    }
                    catch { }
                }));
            }
        }
        public RelayCommand<IList> PullPhoneItem
        {
            get
            {
                return pullPhoneItem ?? (pullPhoneItem = new RelayCommand<IList>((IList list) =>
                {
                    if (current == null || BrowseView == null)
                    {
                        return;
                    }

                    MessengerInstance.Send<Uri>(new Uri(string.Format(PageUriTemplate, "Transfer"), UriKind.RelativeOrAbsolute), "NavigationToken");
                    List<PhoneItemInfo> phoneItems = new List<PhoneItemInfo>();
                    var now = DateTime.Now;
                    // Each entry is cast to PhoneItemInfo, so an entry of another type throws
                    // here. Every item is stamped with one shared time and set to Pending before
                    // the pull starts.
                    foreach (var item in list)
                    {
                        phoneItems.Add((PhoneItemInfo)item);
                        ((PhoneItemInfo)item).ItemInfo.SessionTime = now;
                        ((PhoneItemInfo)item).ItemInfo.State = ItemInfoState.Pending;
                        Source.Add(((PhoneItemInfo)item).ItemInfo);
                    }
                    // The browse view's current filters are passed along, so the pull matches the
                    // folder and file type being shown.
                    current.Pull(phoneItems.Select((p) => p.ItemInfo), BrowseView.FileTypeFilter, BrowseView.RelativePathFilter);
                }));
            }
        }
        public RelayCommand<PhoneItemInfo> EnterFolder
        {
            get
            {
                return enterFolder ?? (enterFolder = new RelayCommand<PhoneItemInfo>(PathSelection));
            }
        }
        public RelayCommand MoveUp
        {
            get
            {
                return moveUp ?? (moveUp = new RelayCommand(() =>
                {
                    // Removes the last path segment: "DCIM\Camera" becomes "DCIM", and "DCIM" has
                    // no separator, so it becomes null, which is the top level. This uses the same
                    // separator that Path.Combine inserts in PathSelection.
                    if (BrowseView.RelativePathFilter?.Contains(System.IO.Path.DirectorySeparatorChar) ?? false)
                    {
                       BrowseView.RelativePathFilter = ((BrowseView as VirtualCollectionView).RelativePathFilter as string).Substring(0, BrowseView.RelativePathFilter.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
                    }
                    else
                    {
                        BrowseView.RelativePathFilter = null;
                    }
                }));
            }
        }

        private void Sharable_PeerRequested(CoreContext context)
        {
            // A request is taken only when idle. Desktop peers trigger a prompt carrying the
            // peer's user name, and mobile peers are accepted at once. A peer of any other type
            // stays as Current without being accepted or rejected. While busy, every new request
            // is rejected.
            if (current == null)
            {
                Current = context;
                if (current?.TargetDevice?.Type == DeviceType.Desktop)
                {
                    MessengerInstance.Send<string>(current?.TargetDevice?.UserName, "ConnectingRequestToken");
                }
                else if (current?.TargetDevice?.Type == DeviceType.Mobile)
                {
                    sharable.Accept(current);
                }
            }
            else
            {
                sharable.Reject(context);
            }
        }
        private void OnFileListReceived(CoreContext context, List<ItemInfoBase> items)
        {
            // Source is bound to the UI, so the additions are moved to the dispatcher in case the
            // event fires on another thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                items.ForEach((item) =>
                {
                    Source.Add(item);
                });
            });
        }

        private void ContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var context = sender as CoreContext;
            // Only State changes of the live context matter; a stale sender is ignored.
            if (context == null || context != current || e.PropertyName != "State")
            {
                return;
            }
            switch (context.State)
            {
                case ContextState.SecuredVerifyFailed:
                    // Only the initiator counts failed PIN checks. The first and second failures
                    // keep the session; the third closes the dialog, cancels and clears both
                    // Current and ConnectDevice.
                    if (context.IsConnectionInitiator)
                    {
                        ++checkPinCount;
                        if (checkPinCount >= 3)
                        {
                            MessengerInstance.Send<string>(null, "CloseDialogToken");
                            sharable.CancelConnect(context);
                            Current = null;
                            ConnectDevice = null;
                        }
                    }
                    break;
                case ContextState.Canceled:
                    // Only the side that did not initiate closes its dialog here; both sides drop
                    // the session.
                    if (!context.IsConnectionInitiator)
                    {
                        MessengerInstance.Send<string>(null, "CloseDialogToken");
                    }
                    Current = null;
                    ConnectDevice = null;
                    break;
                case ContextState.Failed:
                    ConnectDevice = null;
                    Current = null;
                    break;
                case ContextState.Rejected:
                    // The initiator clears its state and reports the rejection. The rejecting side
                    // already cleared Current in RejectConnect.
                    if (context.IsConnectionInitiator)
                    {
                        ConnectDevice = null;
                        Current = null;
                        MessengerInstance.Send<string>(context.TargetDevice?.UserName, "RejectedToken");
                    }
                    break;
                case ContextState.Connected:
                    // Only ConnectDevice is cleared; Current stays as the live session.
                    // Broadcasting stops while connected and resumes on Disconnected.
                    ConnectDevice = null;
                    if (current?.TargetDevice?.Type == DeviceType.Desktop)
                    {
                        MessengerInstance.Send<Uri>(new Uri(string.Format(PageUriTemplate, "PCTransfer"), UriKind.RelativeOrAbsolute), "NavigationToken");
                    }
                    else if (current?.TargetDevice?.Type == DeviceType.Mobile)
                    {
                        MessengerInstance.Send<Uri>(new Uri(string.Format(PageUriTemplate, "PhoneTransfer"), UriKind.RelativeOrAbsolute), "NavigationToken");
                    }
                    discovery.StopBroadcasting();
                    break;
                // Returns to the home page, drops the session and restarts broadcasting so the
                // device can be discovered again.
                case ContextState.Disconnected:
                    {
                        MessengerInstance.Send<Uri>(new Uri(string.Format(PageUriTemplate, "Home"), UriKind.RelativeOrAbsolute), "NavigationToken");
                        ConnectDevice = null;
                        Current = null;
                        discovery.StartBroadcast();
                        break;
                    }
            }
        }

        private void PathSelection(PhoneItemInfo phoneItem)
        {
            if (phoneItem != null)
            {
                if (phoneItem.ItemInfo?.Type == ItemInfoType.Directory)
                {
                    // Entering a folder appends its name: null plus "DCIM" gives "DCIM", and
                    // "DCIM" plus "Camera" gives "DCIM\Camera". Items that are not directories are
                    // ignored.
                    BrowseView.RelativePathFilter = BrowseView.RelativePathFilter == null ?
                        phoneItem.ItemInfo.Name :
                        Path.Combine(BrowseView.RelativePathFilter, phoneItem.ItemInfo.Name);
                }
            }
        }
    }
}
