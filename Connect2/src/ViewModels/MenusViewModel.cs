/*
 * Supplies the main window's menus, title and icon from the current connection. Both menu
 * properties are iterators that are rebuilt on every enumeration, so they reflect
 * connection.Current at that moment. With no connection they offer Home, Setting and one Unpair
 * entry per trusted device. With a connection they offer File Transfer and a Disconnect or Unpair
 * entry chosen by device type. Navigation commands send a Uri on the Navigation token through the
 * MVVM Light messenger. The other commands act on the trusted-device collection or ISharable and
 * then send CloseDialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Resources.Strings;
using Connect2.Util;
using Connect2.Views;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Connect2.ViewModels
{
    public class MenusViewModel : ViewModelBase
    {
        private ITrustDeviceCollection trustDeviceCollection;
        private ConnectionViewModel connection;
        private ISharable sharable;

        public MenusViewModel(ITrustDeviceCollection trustDeviceCollection, ConnectionViewModel connection, ISharable sharable)
        {
            this.trustDeviceCollection = trustDeviceCollection;
            this.connection = connection;
            this.sharable = sharable;
        }

        /// <summary>
        /// Each enumeration creates new items and commands. Help, Feedback and About are always
        /// appended after the entries that depend on the connection.
        /// </summary>
        public IEnumerable<MenusItem> NavigationMenus
        {
            get
            {
                if (this.connection.Current == null)
                {
                    yield return new MenusItem { Name = Menu.Home, Icon = new Uri("/Connect2;component/Resources/Images/Menu/" + "FileTransfer" + ".png", UriKind.RelativeOrAbsolute), Command = new RelayCommand(NavigateHome) };
                    yield return new MenusItem { Name = Menu.Setting, Icon = new Uri("/Connect2;component/Resources/Images/Menu/" + "Setting" + ".png", UriKind.RelativeOrAbsolute), Command = new RelayCommand(NavigateSetting) };
                }
                else
                {
                    // The context seen at enumeration time is stored in Tag. The command takes a
                    // CoreContext parameter and sends nothing if that parameter is not a Desktop
                    // or Mobile device.
                    yield return new MenusItem { Name = Menu.FileTransfer, Icon = new Uri("/Connect2;component/Resources/Images/Menu/" + "FileTransfer" + ".png", UriKind.RelativeOrAbsolute), Command = new RelayCommand<CoreContext>(this.NavigateToFileTransfer), Tag = this.connection.Current };
                }
                // Process.Start opens the configured HelpURL through the shell.
                yield return new MenusItem { Name = Menu.Help, Icon = new Uri("/Connect2;component/Resources/Images/Menu/" + "Help" + ".png", UriKind.RelativeOrAbsolute), Command = new RelayCommand(() => { Process.Start(new ProcessStartInfo(string.Format(Properties.Settings.Default.HelpURL))); }) };
                yield return new MenusItem { Name = Menu.Feedback, Icon = new Uri("/Connect2;component/Resources/Images/Menu/" + "Feedback" + ".png", UriKind.RelativeOrAbsolute), Command = new RelayCommand((() => { Process.Start(new ProcessStartInfo(string.Format(Properties.Settings.Default.UservoiceURL))); })) };
                yield return new MenusItem { Name = Menu.About, Icon = new Uri("/Connect2;component/Resources/Images/Menu/" + "About" + ".png", UriKind.RelativeOrAbsolute), Command = new RelayCommand(NavigateAbout) };
            }
        }
        public IEnumerable<MenusItem> DisconnectMenus
        {
            get
            {
                // With no connection, one Unpair entry is made per trusted device; an empty
                // collection gives an empty menu.
                if (this.connection.Current == null)
                {
                    foreach (TrustDevice d in this.trustDeviceCollection.TrustDevices)
                    {
                        yield return new MenusItem { Name = string.Format(Menu.Unpair, d.Name), Icon = new Uri("/Connect2;component/Resources/Images/Menu/" + "Unpair" + ".png", UriKind.RelativeOrAbsolute), Command = new RelayCommand<TrustDevice>(this.Unpair), Tag = d };
                    }
                    yield break;
                }
                // Connected but with no target device, the menu is empty.
                if (this.connection.Current.TargetDevice == null)
                {
                    yield break;
                }
                // Desktop devices get Disconnect and Mobile devices get Unpair, both through
                // ISharable. Any other type gives no entry.
                switch (this.connection.Current.TargetDevice.Type)
                {
                    case DeviceType.Desktop:
                        yield return new MenusItem { Name = string.Format(Menu.Disconnect, this.connection.Current.TargetDevice.UserName), Icon = new Uri("/Connect2;component/Resources/Images/Menu/" + "Disconnect" + ".png", UriKind.RelativeOrAbsolute), Command = new RelayCommand<CoreContext>(this.Disconnect), Tag = this.connection.Current };
                        break;
                    case DeviceType.Mobile:
                        // RelayCommand<CoreContext> picks the Unpair overload that takes a
                        // context, not the TrustDevice one used above.
                        yield return new MenusItem { Name = string.Format(Menu.Unpair, this.connection.Current.TargetDevice.UserName), Icon = new Uri("/Connect2;component/Resources/Images/Menu/" + "Unpair" + ".png", UriKind.RelativeOrAbsolute), Command = new RelayCommand<CoreContext>(this.Unpair), Tag = this.connection.Current };
                        break;
                    default:
                        break;
                }
            }
        }
        public string Title
        {
            get
            {
                if (this.connection.Current != null)
                {
                    // If TargetDevice is null, the name inserted is null, which string.Format
                    // renders as empty text.
                    return string.Format(Menu.ConnectedTips, this.connection.Current?.TargetDevice?.UserName);
                }
                return Menu.NoConnectedTips;
            }
        }
        public string Icon
        {
            get
            {
                if (this.connection.Current != null)
                {
                    // Any connected device that is not Desktop gets Phoneicon, including a null
                    // TargetDevice, because null differs from Desktop. Desktop and no connection
                    // both get NoConnected.
                    if (this.connection.Current?.TargetDevice?.Type != DeviceType.Desktop)
                    {
                        return string.Format("/Connect2;component/Resources/Images/Menu/{0}.png", "Phoneicon");
                    }
                    return string.Format("/Connect2;component/Resources/Images/Menu/{0}.png", "NoConnected");
                }
                return string.Format("/Connect2;component/Resources/Images/Menu/{0}.png", "NoConnected");
            }
        }

        private void NavigateHome()
        {
            // NavigationUriBase is formatted with the page name, as with Setting, About,
            // PCTransfer and PhoneTransfer below.
            base.MessengerInstance.Send<Uri>(new Uri(string.Format(UriBase.NavigationUriBase, "Home"), UriKind.RelativeOrAbsolute), Tokens.Navigation);
        }
        private void NavigateSetting()
        {
            base.MessengerInstance.Send<Uri>(new Uri(string.Format(UriBase.NavigationUriBase, "Setting"), UriKind.RelativeOrAbsolute), Tokens.Navigation);
        }
        private void NavigateToFileTransfer(CoreContext context)
        {
            if (context?.TargetDevice?.Type == DeviceType.Desktop)
            {
                base.MessengerInstance.Send<Uri>(new Uri(string.Format(UriBase.NavigationUriBase, "PCTransfer"), UriKind.RelativeOrAbsolute), Tokens.Navigation);
            }
            if (context?.TargetDevice?.Type == DeviceType.Mobile)
            {
                base.MessengerInstance.Send<Uri>(new Uri(string.Format(UriBase.NavigationUriBase, "PhoneTransfer"), UriKind.RelativeOrAbsolute), Tokens.Navigation);
            }
        }
        private void NavigateAbout()
        {
            base.MessengerInstance.Send<Uri>(new Uri(string.Format(UriBase.NavigationUriBase, "About"), UriKind.RelativeOrAbsolute), Tokens.Navigation);
        }
        private void Unpair(TrustDevice d)
        {
            // Once removed, the device is no longer listed the next time DisconnectMenus is
            // enumerated.
            this.trustDeviceCollection.Remove(d);
            // A null payload sent on the CloseDialog token.
            base.MessengerInstance.Send<string>(null, Tokens.CloseDialog);
        }
        private void Disconnect(CoreContext context)
        {
            this.sharable.Disconnect(context);
            base.MessengerInstance.Send<string>(null, Tokens.CloseDialog);
        }
        private void Unpair(CoreContext context)
        {
            this.sharable.Unpair(context);
            base.MessengerInstance.Send<string>(null, Tokens.CloseDialog);
        }

        /// <summary>
        /// Only Name raises change notification; a change to Icon, Command or Tag after binding is
        /// not signalled.
        /// </summary>
        public class MenusItem : ObservableObject
        {
            private string name;
            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    base.Set<string>("Name", ref name, value);
                }
            }
            public Uri Icon { get; set; }
            public System.Windows.Input.ICommand Command { get; set; }
            public object Tag { get; set; }
        }
    }
}
