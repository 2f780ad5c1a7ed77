/*
 * Routes the main window's pages from the selected menu, the chosen transfer direction and
 * connection-state messages. transferOpeation remembers the last direction chosen, so that when a
 * connection later reports Connected the matching transfer page opens; a device of the wrong kind
 * sends the user to Connecting instead. Choosing a direction while connected to the wrong kind of
 * device drops that connection first, with Disconnect for a desktop and Unpair for a mobile, then
 * opens the page that finds a new one. Disconnected or Failed resets the direction and selects
 * Home.
 */
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Properties;
using Connect2.Util;
using Connect2.Views;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using System;
using System.Diagnostics;
using System.Windows;
namespace Connect2.ViewModels
{
    public class NavigationViewModel : ViewModelBase
	{
		private ConnectionViewModel connection;

		private ISharable sharable;

		private NavigateMenuType navigateMenu;

		private TransferOpeationType transferOpeation;

		private RelayCommand<string> openURL;

		private RelayCommand<NavigateMenuType> changedNavigateMenu;

		public RelayCommand<TransferOpeationType> changedNavigateTransferPage;

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public NavigateMenuType NavigateMenu
		{
			get
			{
				return this.navigateMenu;
			}
			set
			{
				// Navigation happens only when the value actually changes, so choosing the current
				// menu again does nothing.
				if (base.Set<NavigateMenuType>("NavigateMenu", ref this.navigateMenu, value, false))
				{
					switch (value)
					{
						case NavigateMenuType.Home:
							NavigationHelper.Navigate(UriBase.Home);
							break;
						case NavigateMenuType.FileTransfers:
							Device device = this.connection.Current?.TargetDevice;
							// With no target device yet, the stored direction picks the page that
							// finds one: ScanQR for the two phone directions and DeviceFound for
							// ToPC.
							if (device == null)
							{
								if (this.transferOpeation == TransferOpeationType.None)
								{
									NavigationHelper.Navigate(UriBase.Connecting);
								}
								else
								{
									switch (this.transferOpeation)
									{
										case TransferOpeationType.ToPhone:
										case TransferOpeationType.FormPhone:
											NavigationHelper.Navigate(UriBase.ScanQR);
											break;
										case TransferOpeationType.ToPC:
											NavigationHelper.Navigate(UriBase.GetPage("DeviceFound"));
											break;
									}
								}
							}
							else
							{
								this.HandlerNavigateFileTransfer(device);
							}
							break;
						case NavigateMenuType.AutoSync:
							// AutoSync checks only that a connection context exists, not its state
							// or device.
							if (this.connection.Current == null)
							{
								NavigationHelper.Navigate(UriBase.ScanQR);
							}
							else
							{
								NavigationHelper.Navigate(UriBase.AutoSync);
							}
							break;
						case NavigateMenuType.AllTransfers:
							NavigationHelper.Navigate(UriBase.AllTransfer);
							break;
						case NavigateMenuType.Settings:
							NavigationHelper.Navigate(UriBase.Settings);
							break;
					}
				}
			}
		}

		public RelayCommand<string> OpenURL
		{
			get
			{
				return this.openURL ?? (this.openURL = new RelayCommand<string>(delegate(string url)
				{
					try
					{
						// A link that cannot be opened is logged rather than shown to the user.
						Process.Start(new ProcessStartInfo(url));
					}
					catch (Exception ex)
					{
						NavigationViewModel.logger.Log(LogLevel.Error, ex);
					}
				}));
			}
		}

		public RelayCommand<NavigateMenuType> ChangedNavigateMenu
		{
			get
			{
				return this.changedNavigateMenu ?? (this.changedNavigateMenu = new RelayCommand<NavigateMenuType>(delegate(NavigateMenuType type)
				{
					// Goes through the NavigateMenu setter, so the same change-only rule applies
					// to clicks.
					this.NavigateMenu = type;
				}));
			}
		}

		public RelayCommand<TransferOpeationType> ChangedNavigateTransferPage
		{
			get
			{
				return this.changedNavigateTransferPage ?? (this.changedNavigateTransferPage = new RelayCommand<TransferOpeationType>(delegate(TransferOpeationType type)
				{
					// Example: ToPhone while connected to a desktop disconnects it, clears Current
					// and shows ScanQR; connected to a mobile it opens PhoneTransfer; without a
					// Connected context it shows ScanQR. If Current is connected but TargetDevice
					// is null, no branch navigates.
					switch (type)
					{
						case TransferOpeationType.ToPhone:
							if (this.connection.Current != null && this.connection.Current.State == ContextState.Connected)
							{
								if (this.connection.Current.TargetDevice?.Type == DeviceType.Desktop)
								{
									// Current is cleared after Disconnect, so the connection view
									// model still sees the Disconnected state and broadcasts again.
									this.sharable.Disconnect(this.connection.Current);
									this.connection.Current = null;
									NavigationHelper.Navigate(UriBase.ScanQR);
								}
								else
								{
									if (this.connection.Current.TargetDevice?.Type == DeviceType.Mobile)
									{
										NavigationHelper.Navigate(UriBase.GetPage("PhoneTransfer"));
									}
								}
							}
							else
							{
								NavigationHelper.Navigate(UriBase.ScanQR);
							}
							break;
						case TransferOpeationType.FormPhone:
							if (this.connection.Current != null && this.connection.Current.State == ContextState.Connected)
							{
								if (this.connection.Current.TargetDevice?.Type == DeviceType.Desktop)
								{
									this.sharable.Disconnect(this.connection.Current);
									this.connection.Current = null;
									NavigationHelper.Navigate(UriBase.ScanQR);
								}
								else
								{
									if (this.connection.Current.TargetDevice?.Type == DeviceType.Mobile)
									{
										this.connection.BrowsePhone();
									}
								}
							}
							else
							{
								NavigationHelper.Navigate(UriBase.ScanQR);
							}
							break;
						case TransferOpeationType.ToPC:
							if (this.connection.Current != null && this.connection.Current.State == ContextState.Connected)
							{
								// ToPC mirrors the phone cases: a connected mobile is unpaired
								// rather than disconnected before DeviceFound opens.
								if (this.connection.Current.TargetDevice?.Type == DeviceType.Mobile)
								{
									this.sharable.Unpair(this.connection.Current);
									this.connection.Current = null;
									NavigationHelper.Navigate(UriBase.GetPage("DeviceFound"));
								}
								else
								{
									if (this.connection.Current.TargetDevice?.Type == DeviceType.Desktop)
									{
										NavigationHelper.Navigate(UriBase.GetPage("PCTransfer"));
									}
								}
							}
							else
							{
								NavigationHelper.Navigate(UriBase.GetPage("DeviceFound"));
							}
							break;
						case TransferOpeationType.None:
							NavigationHelper.Navigate(UriBase.Connecting);
							break;
					}
					// The operation is stored after routing, since a disconnect above resets it to
					// None. A later Connected message then uses it in HandlerNavigateFileTransfer.
					this.transferOpeation = type;
				}));
			}
		}

		public NavigationViewModel(ConnectionViewModel connection, ISharable sharable)
		{
			this.connection = connection;
			this.sharable = sharable;
			// ContextState and NavigateMenuType messages from elsewhere drive routing;
			// NavigateMenuType messages pass through the setter and its change check.
			base.MessengerInstance.Register<ContextState>(this, new Action<ContextState>(this.HandlerContextStateChanged));
			base.MessengerInstance.Register<NavigateMenuType>(this, new Action<NavigateMenuType>(this.HandlerNavigateMenu));
		}

		private void HandlerContextStateChanged(ContextState state)
		{
			switch (state)
			{
				case ContextState.Connected:
					{
						Device targetDevice = this.connection.Current?.TargetDevice;

						// A Connected state without a target device changes nothing.
						if (targetDevice == null)
						{
							return; 
						}

						// Only the FileTransfers and AutoSync menus react to a new connection; on
						// other pages the current page stays.
						switch (this.NavigateMenu)
						{
							case NavigateMenuType.FileTransfers:
								this.HandlerNavigateFileTransfer(targetDevice);
								break;
							case NavigateMenuType.AutoSync:
								NavigationHelper.Navigate(UriBase.AutoSync);
								break;
						}
					}
					break;
				case ContextState.Disconnected:
				case ContextState.Failed:
					this.transferOpeation = TransferOpeationType.None;
					// Home is the menu again (MainWindow navigates there), so FileTransfers navigates anew.
					base.Set<NavigateMenuType>("NavigateMenu", ref this.navigateMenu, NavigateMenuType.Home, false);
					// Sent after the menu is reset, so receivers already see Home selected.
					base.MessengerInstance.Send<string>(null, Tokens.GoHome);
					break;
			}
		}

		private void HandlerNavigateMenu(NavigateMenuType type)
		{
			this.NavigateMenu = type;
		}

		private void HandlerNavigateFileTransfer(Device targetDevice)
		{
			// Checks the stored direction against the connected device: ToPhone and FormPhone need
			// a Mobile, ToPC a Desktop. A mismatch forgets the direction and shows Connecting, as
			// does having no stored direction.
			switch (this.transferOpeation)
			{
				case TransferOpeationType.ToPhone:
					if (targetDevice.Type == DeviceType.Mobile)
					{
						NavigationHelper.Navigate(UriBase.GetPage("PhoneTransfer"));
					}
					else
					{
						this.transferOpeation = TransferOpeationType.None;
						NavigationHelper.Navigate(UriBase.Connecting);
					}
					break;
				case TransferOpeationType.FormPhone:
					if (targetDevice.Type == DeviceType.Mobile)
					{
						this.connection.BrowsePhone();
					}
					else
					{
						this.transferOpeation = TransferOpeationType.None;
						NavigationHelper.Navigate(UriBase.Connecting);
					}
					break;
				case TransferOpeationType.ToPC:
					if (targetDevice.Type != DeviceType.Desktop)
					{
						this.transferOpeation = TransferOpeationType.None;
						NavigationHelper.Navigate(UriBase.Connecting);
					}
					else
					{
						NavigationHelper.Navigate(UriBase.GetPage("PCTransfer"));
					}
					break;
				case TransferOpeationType.None:
					NavigationHelper.Navigate(UriBase.Connecting);
					break;
			}
		}
	}
}
