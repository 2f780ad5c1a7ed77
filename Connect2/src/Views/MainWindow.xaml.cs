using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Connect2.Models.Core;
using Connect2.Resources.Strings;
using Connect2.Foundation;
using Connect2.Models.Network;
using Connect2.Util;
using Connect2.ViewModels;
using Connect2.Views.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;
using NLog;
using Connect2.Properties;

namespace Connect2.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Connect2Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Main application window. Closing only hides it, so the app keeps running and its message
        /// handlers stay registered.
        /// </summary>
        public MainWindow()
        {
            logger.Info("Mainwindow: mainwindow constructor...");
            this.InitializeComponent();
            this.Register();

            // When started with the silent option the window is hidden at once; the null check
            // allows the current application not to be App.
            if ((Application.Current as App)?.Options.IsSilent == true)
            {
                // Its handle is made without showing it, so that dialogs can take it as Owner.
                new WindowInteropHelper(this).EnsureHandle();
                this.Hide();
                logger.Info("Mainwindow: mainwindow constructor, hide this window...");
            }
        }

        private void Register()
        {
            var messager = Messenger.Default;
            // Unlike the other handlers this one touches the flyout without marshalling, so it
            // assumes the message is sent on the UI thread.
            messager.Register<string>(this, Tokens.OpenMenu, str =>
            {
                this.Flyout = new Controls.Menus();
                this.OpenFlyout();
            });

            // Handlers below may be sent from worker threads, so flyout and navigation changes are
            // marshalled onto the UI dispatcher.
            messager.Register<string>(this, Tokens.CloseDialog, str =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.CloseFlyout();
                });
            });

            messager.Register<Uri>(this, Tokens.Navigation, uri =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // Leaving the settings page reloads the shared Configuration first, so the
                    // next page sees what was saved there.
                    if (this.Content is SettingPage)
                    {
                        ServiceLocator.Current.GetInstance<Configuration>().Reload();
                    }
                    this.Navigate(uri);
                });
            });

            // A PC asks to connect: the dialog takes the PIN that PC shows; Cancel, the X and
            // Escape decline, which rejects the request.
            messager.Register<NotificationMessageAction<bool>>(this, Tokens.ConnectingRequest, message =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // Each dialog message replaces the current flyout, so only the most recent
                    // dialog stays visible.
                    ConnectingRequestDialog dialog = new ConnectingRequestDialog(message.Notification);
                    dialog.CancelButton.Command = new RelayCommand(() => message.Execute(false), true);
                    this.Flyout = new ContentDialog(dialog);
                    this.OpenFlyout();
                });
            });

            // The requesting PC gave up: the request dialog goes away.
            messager.Register<string>(this, Tokens.CancelConnectRequest, str =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.CloseFlyout();
                });
            });

            // Unpair or disconnect asks first; the sender carries the peer's DeviceType.
            messager.Register<NotificationMessageAction<bool>>(this, Tokens.Disconnected, message =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    DisconnectedDialog dialog = new DisconnectedDialog((DeviceType)message.Sender)
                    {
                        Owner = this
                    };
                    message.Execute(dialog.ShowDialog() == true);
                });
            });

            // True when the phone runs a newer version than this PC.
            messager.Register<bool>(this, Tokens.DifferentVersionAccepted, phoneIsNewer =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    new CommonMessageDialog(phoneIsNewer ? Dialog.ProtocolHiger : Dialog.ProtocolLower)
                    {
                        Owner = this
                    }.ShowDialog();
                });
            });

            messager.Register<string>(this, Tokens.GoHome, str =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.Navigate(UriBase.Home);
                });
            });

            // ConfigureChannelPage shows the network dialogs and exits when the user gives up, so
            // the view model's checks are answered "go on": success starts discovery.
            messager.Register<NotificationMessageAction<bool>>(this, Tokens.NetCheckSuccessed, this.ContinueNetCheck);
            messager.Register<NotificationMessageAction<bool>>(this, Tokens.NetCheckFailed, this.ContinueNetCheck);
            messager.Register<NotificationMessageAction<bool>>(this, Tokens.NetCheckNoAdapter, this.ContinueNetCheck);

            //在复制文件的时候,检测未知路径空间不足,留给用户相应发提示
            // Heard on every page: a pull from BrowsePhone names the local disk, a send to a
            // phone names the phone.
            messager.Register<string>(this, Tokens.NoEnoughFreeSpace, diskName =>
            {
               // The message may come from the copy worker off the UI thread, so the dialog is
               // built and shown on the dispatcher.
               DispatcherHelper.CheckBeginInvokeOnUI(() =>
               {
                CommonMessageDialog dialog =
                    new CommonMessageDialog(string.Format(Dialog.NoEnoughSpace, diskName))
                    {
                        Owner = this
                    };
                dialog.ShowDialog();
               });
            });
        }

        private void ContinueNetCheck(NotificationMessageAction<bool> message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                message.Execute(true);
            });
        }

        /// <summary>
        /// The template's menu button.
        /// </summary>
        private void OpenMenu(object sender, ExecutedRoutedEventArgs e)
        {
            Messenger.Default.Send<string>(null, Tokens.OpenMenu);
        }

        /// <summary>
        /// Cancelling the close keeps the window and its registrations alive; it is also removed
        /// from the taskbar so it can be shown again later.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            this.ShowInTaskbar = false;
            this.Hide();

            base.OnClosing(e);
        }
    }
}
