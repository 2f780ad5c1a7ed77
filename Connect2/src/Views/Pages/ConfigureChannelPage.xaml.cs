/*
 * Waits until the network layer reports a connection or a working hotspot, then navigates to the
 * home page, asking the user or exiting meanwhile. A one-shot thread-pool timer polls the
 * NetworkManager status and re-arms itself at one second while the hotspot has failed or after the
 * no-adapter prompt is confirmed. A ten-second UI timer shows a retry dialog if no usable status
 * has arrived. Both share tryagaindialog, closing any open dialog before showing another or
 * navigating, and declining any dialog ends the process.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Connect2.Util;
using Connect2.ViewModels;
using Connect2.Views.Controls;
using CommonServiceLocator;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Connect2.Models.Network;
using System.Management;
using System.Timers;
using Connect2.Foundation;
using Connect2.Foundation.Metrics;

namespace Connect2.Views.Pages
{
    /// <summary>
    /// Interaction logic for ConfigureChannelPage.xaml
    /// </summary>
    public partial class ConfigureChannelPage : Page
    {
        /// <summary>
        /// Fires once about 1 ms after construction on a thread-pool thread, so its handler
        /// marshals UI work, and it does not repeat unless the handler starts it again; later polls
        /// use 1000 ms.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer(1);

        /// <summary>
        /// Ticks on the UI thread every 10 seconds while running, as the fallback prompt when no
        /// usable status has arrived in time.
        /// </summary>
        System.Windows.Threading.DispatcherTimer _dialogTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// The retry dialog now on screen, or null; both timers close it before showing another or
        /// navigating away.
        /// </summary>
        private CommunicationDialog tryagaindialog;

        public ConfigureChannelPage()
        {
            InitializeComponent();

            _dialogTimer.Interval = TimeSpan.FromSeconds(10);
            _dialogTimer.Tick += _dialogTimer_Tick;

            _timer.AutoReset = false;
            _timer.Elapsed += this.OnTimerElapsed;
            _timer.Start();
            _dialogTimer.Start();

            ServiceLocator.Current.GetInstance<MetricManager>().Launch();
            // The discover view model starts the hotspot when created, and starts discovery once its
            // own network check passes (MainWindow answers its NetCheck messages).
            ServiceLocator.Current.GetInstance<DiscoverViewModel>().CheckNetStart();
        }

        private void _dialogTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so no tick arrives while the modal dialog below blocks; it restarts
            // only after the user chooses to retry.
            _dialogTimer.Stop();
            var status = NetworkManager.Instance.NetworkManagerStatus;

            if (status == NetworkManagerStatus.HasConnection || status == NetworkManagerStatus.SoftAPSuccess)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    _dialogTimer.Stop();

                    if (tryagaindialog != null)
                    {
                        // Setting DialogResult to true makes that dialog's pending ShowDialog
                        // return true, so its opener carries on instead of exiting.
                        tryagaindialog.DialogResult = true;
                        tryagaindialog.Close();
                        tryagaindialog = null;
                    }
 
                    // MainWindow handles this message and navigates to the URI on the UI thread.
                    Messenger.Default.Send<Uri>(new Uri(string.Format(UriBase.NavigationUriBase, "Home"), UriKind.RelativeOrAbsolute), Tokens.Navigation);
                });
            }
            else
            {
                if (tryagaindialog != null)
                {
                    tryagaindialog.DialogResult = true;
                    tryagaindialog.Close();
                }
                tryagaindialog = new CommunicationDialog(Connect2.Resources.Strings.Dialog.SomethingWrong, "", true);
                // Owner is null when the page's parent is not a Window.
                tryagaindialog.Owner = this.Parent as Window;
                bool? res = tryagaindialog.ShowDialog();
                // False or null, meaning closed without confirming, ends the process; only true
                // keeps waiting and restarts the 10-second check.
                if (!(res.HasValue && res.Value))
                {
                    Environment.Exit(0);
                }
                tryagaindialog = null;
                _dialogTimer.Start();
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            var status = NetworkManager.Instance.NetworkManagerStatus;
            // NoAdapter prompts, HasConnection or SoftAPSuccess goes home, SoftAPFailed polls
            // again in a second, and any other status ends polling, leaving only the dialog timer.
            switch (status)
            {
                case NetworkManagerStatus.NoAdapter:
                    {
                        // The adapter prompt replaces the 10-second fallback until the user
                        // answers.
                        _dialogTimer.Stop();

                        DispatcherHelper.CheckBeginInvokeOnUI(() =>
                        {
                            if (tryagaindialog != null)
                            {
                                tryagaindialog.DialogResult = true;
                                tryagaindialog.Close();
                            }
                            tryagaindialog = new CommunicationDialog(Connect2.Resources.Strings.Dialog.CheckChannel, Connect2.Resources.Strings.Dialog.CheckChannelDescription, false);
                            tryagaindialog.Owner = this.Parent as Window;
                            bool? res = tryagaindialog.ShowDialog();
                            if (!(res.HasValue && res.Value))
                            {
                                Environment.Exit(0);
                            }
                            tryagaindialog = null;
                            _dialogTimer.Start();
                            // After a confirmed prompt, polling resumes in one-second steps
                            // instead of the initial 1 ms.
                            _timer.Interval = 1000;
                            _timer.Start();
                        });
                        break;
                    }
                case NetworkManagerStatus.HasConnection:
                case NetworkManagerStatus.SoftAPSuccess:
                    {
                        DispatcherHelper.CheckBeginInvokeOnUI(() =>
                        {
                            _dialogTimer.Stop();
                            if (tryagaindialog != null)
                            {
                                tryagaindialog.DialogResult = true;
                                tryagaindialog.Close();
                                tryagaindialog = null;
                            }
                            Messenger.Default.Send<Uri>(new Uri(string.Format(UriBase.NavigationUriBase, "Home"), UriKind.RelativeOrAbsolute), Tokens.Navigation);
                        });
                        break;
                    }
                case NetworkManagerStatus.SoftAPFailed:
                    {
                        _timer.Interval = 1000;
                        _timer.Start();
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }
    }
}
