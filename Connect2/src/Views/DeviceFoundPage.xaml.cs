/*
 * Page shown after a device is found. While loaded, it listens on the default messenger for
 * Connecting and Rejected notifications. Connecting opens a modal ConnectingDialog owned by the
 * hosting window and passes its result to the message's callback, treating a null result as false.
 * Rejected closes every window the host owns, shows a RejectedDialog in the host's flyout and
 * answers the callback with true.
 */
using System.Windows;
using System.Windows.Controls;
using Connect2.ViewModels;
using Connect2.Views.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace Connect2.Views
{
    /// <summary>
    /// DeviceFoundPage.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceFoundPage : Page
    {
        public DeviceFoundPage()
        {
            InitializeComponent();
            this.Loaded += DeviceFoundPage_Loaded;
            this.Unloaded += DeviceFoundPage_Unloaded;
        }

        private void DeviceFoundPage_Unloaded(object sender, RoutedEventArgs e)
        {
            var messenger = Messenger.Default;
            // This mirrors the registration in the Loaded handler, so both handlers run only while
            // the page is loaded.
            messenger.Unregister<NotificationMessageAction<bool>>(this,
                Tokens.Connecting, HandlerConnecting);
            messenger.Unregister<NotificationMessageAction<bool>>(this,
                Tokens.Rejected, HandlerRejected);
        }

        private void DeviceFoundPage_Loaded(object sender, RoutedEventArgs e)
        {
            var messenger = Messenger.Default;
            messenger.Register<NotificationMessageAction<bool>>(this,
                Tokens.Connecting, HandlerConnecting);
            messenger.Register<NotificationMessageAction<bool>>(this, 
                Tokens.Rejected, HandlerRejected);
        }

        /// <summary>
        /// 处理被拒绝连接后的消息
        /// </summary>
        /// <param name="message"></param>
        private void HandlerRejected(NotificationMessageAction<bool> message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // 关闭正在为pin码交互的弹出框
                Window window = Parent as Window;
                if (window?.OwnedWindows != null)
                {
                    // Setting DialogResult to true ends each owned modal dialog, such as a waiting
                    // ConnectingDialog, which makes its ShowDialog call return.
                    foreach (Window win in window.OwnedWindows)
                    {
                        win.DialogResult = true;
                    }
                }

                // RejectedDialog is a UserControl: it shows in the window's flyout, and the
                // sender's callback runs at once.
                Connect2Window host = Parent as Connect2Window;
                host.Flyout = new ContentDialog(new RejectedDialog(message.Notification));
                host.OpenFlyout();
                message.Execute(true);
            });
        }

        //等待连接的对话框
        private void HandlerConnecting(NotificationMessageAction<bool> message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ConnectingDialog dialog = new ConnectingDialog()
                {
                    Owner = Parent as Window
                };
                // ShowDialog blocks until the dialog sets DialogResult: true after a connect or
                // cancel message, false from the Cancel button.
                var isReacted = dialog.ShowDialog();
                message.Execute(isReacted ?? false);
            });
        }
    }
}
