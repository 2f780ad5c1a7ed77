/*
 * Modal window that waits for a connection to finish. While it is loaded, it listens on the
 * default messenger for a cancel-connect string and for context-state changes. It closes with
 * DialogResult true when the state becomes Connected or a cancel message arrives, and the Cancel
 * button closes it with false. The caller reads that result from ShowDialog.
 */
using System.Security.AccessControl;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Connect2.Foundation;
using Connect2.Models.Core;
using Connect2.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace Connect2.Views
{
    /// <summary>
    /// ConnectingDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ConnectingDialog : Window
    {
        public ConnectingDialog()
        {
            InitializeComponent();
            this.Loaded += ConnectingDialog_Loaded;
            this.Unloaded += ConnectingDialog_Unloaded;
        }

        private void ConnectingDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            IMessenger messenger = Messenger.Default;
            // Unregistering on unload drops the messenger's references to this window, so its
            // handlers stop firing once it closes.
            messenger.Unregister<string>(this, Tokens.CancelConnect, HandlerCancelConnect);
            messenger.Unregister<ContextState>(this, HandlerContextState);
        }

        private void ConnectingDialog_Loaded(object sender, RoutedEventArgs e)
        {
            IMessenger messenger = Messenger.Default;
            messenger.Register<string>(this, Tokens.CancelConnect, HandlerCancelConnect);
            messenger.Register<ContextState>(this, HandlerContextState);
        }

        private void HandlerContextState(ContextState state)
        {
            if (state == ContextState.Connected)
            {
                // Messages may arrive off the UI thread, so DialogResult is set through the
                // dispatcher; other states are ignored.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    DialogResult = true;
                });
            }
        }

        private void HandlerCancelConnect(string str)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                DialogResult = true;
            });
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
