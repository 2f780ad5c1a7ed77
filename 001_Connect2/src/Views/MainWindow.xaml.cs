using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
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
                this.Hide();
                logger.Info("Mainwindow: mainwindow constructor, hide this window...");
            }
        }

        private void Register()
        {
            var messager = Messenger.Default;
            // Unlike the other handlers this one touches the flyout without marshalling, so it
            // assumes the message is sent on the UI thread.
            messager.Register<string>(this, "OpenMenuToken", str =>
            {
                this.Flyout = new Controls.Menus();
                this.OpenFlyout();
            });

            // Handlers below may be sent from worker threads, so flyout and navigation changes are
            // marshalled onto the UI dispatcher.
            messager.Register<string>(this, "CloseDialogToken", str =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.CloseFlyout();
                });
            });

            messager.Register<Uri>(this, "NavigationToken", uri =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // Leaving the settings page reloads the shared Configuration first, so the
                    // next page sees what was saved there.
                    if (this.Content is SettingPage)
                    {
                        ServiceLocator.Current.GetInstance<Connect2.Util.Configuration>().Reload();
                    }
                    this.Navigate(uri);
                });
            });

            messager.Register<string>(this, "ConnectingToken", str =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // Each dialog message replaces the current flyout, so only the most recent
                    // dialog stays visible.
                    this.Flyout = new ContentDialog(new ConnectingDialog());
                    this.OpenFlyout();
                });
            });

            messager.Register<string>(this, "ConnectingRequestToken", name =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.Flyout = new ContentDialog(
                    new ConnectingRequestDialog(name));
                this.OpenFlyout();
            });
            });

            messager.Register<string>(this, "RejectedToken", name =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.Flyout = new ContentDialog(
                    new RejectedDialog(name));

                this.OpenFlyout();
            });
            });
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
