/*
 * Drives the device-discovery screen: it requests a hotspot on construction, polls network status
 * after CheckNetStart until a connection or hotspot is up, then starts LAN listening and
 * broadcasting. checkNetTimer is a one-shot thread-pool poll, while checkNetDialogTimer re-checks
 * every 10 s on the UI thread. Each outcome goes out as a NotificationMessageAction whose
 * callback, when the receiver invokes it, starts discovery, retries or exits the process. Devices
 * and NoResult follow discovery events, and the pairing QR code is regenerated whenever the local
 * device info changes.
 */
using Connect2.Foundation.Metrics;
using Connect2.Models.Core;
using Connect2.Models.Discovery;
using Connect2.Models.Network;
using Connect2.Util;
using Connect2.Views;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;
using QRCoder;
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Timers;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace Connect2.ViewModels
{
    public class DiscoverViewModel : ViewModelBase
    {
        private IDiscovery discovery;

        private Security.SecureManager secureManager;

        private LocalDevice localDevice;

        /// <summary>
        /// True when the 10-second search window ends with no device found; cleared as soon as one
        /// comes online.
        /// </summary>
        private bool noResult;

        private DispatcherTimer timer;

        /// <summary>
        /// Starts with a 1 ms interval so the first poll fires right after CheckNetStart; every
        /// retry sets 1000 ms. AutoReset is turned off in the constructor, so a branch of
        /// OnCheckNetTimerElapsed must restart it for another poll.
        /// </summary>
        private Timer checkNetTimer = new Timer(1);

        private DispatcherTimer checkNetDialogTimer = new DispatcherTimer();

        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();

        private RelayCommand createQR;

        public DiscoverViewModel(IDiscovery discovery, Connect2.Security.SecureManager secureManager, LocalDevice localDevice)
        {
            this.discovery = discovery;

            this.secureManager = secureManager;

            this.localDevice = localDevice;

            this.localDevice.DeviceInfoChanged += OnLocalDeviceInfoChanged;

            // Ticks once per Start because the handler stops it, so NoResult is judged 10 s after
            // CheckNetOK starts it unless a device coming online stops it first.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(10),
                DispatcherPriority.Normal,
                (sender, args) =>
                {
                    (sender as DispatcherTimer)?.Stop();

                    NoResult = Devices.Count == 0;
                }, DispatcherHelper.UIDispatcher);

            this.discovery.DeviceStatusChanged += Discovery_DeviceStatusChanged;

            // The hotspot is requested as soon as the view model is built, before any network
            // check has run.
            StartSoftAP();

            checkNetDialogTimer.Interval = TimeSpan.FromSeconds(10);

            checkNetDialogTimer.Tick += checkNetDialogTimer_Tick;

            checkNetTimer.AutoReset = false;

            checkNetTimer.Elapsed += OnCheckNetTimerElapsed;
        }

        public string QRCode => secureManager.CurrentQR;

        /// <summary>
        /// The image the phone scans; raised together with QRCode.
        /// </summary>
        public BitmapSource QRCodeImage
        {
            get
            {
                // Each read renders a new bitmap; the using block disposes the GDI+ Bitmap after
                // conversion, and a failed conversion yields null.
                using (Bitmap bitmap = QRCodeBitmap())
                {
                    return bitmap.ToBitmapSource();
                }
            }
        }

        /// <summary>
        /// QRCode drawn as it is, nothing decoded or rewritten.
        /// </summary>
        public Bitmap QRCodeBitmap()
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(QRCode, QRCodeGenerator.ECCLevel.Q))
            using (QRCoder.QRCode code = new QRCoder.QRCode(data))
            {
                // Error correction level Q with 10 pixels per module, so a 25-module code is drawn
                // 25 × 10 = 250 pixels across before the quiet zone.
                return code.GetGraphic(10);
            }
        }

        public bool NoResult
        {
            get { return noResult; }
            set { Set(nameof(NoResult), ref noResult, value); }
        }

        /// <summary>
        /// Only re-raises QRCode and its image. It does not regenerate the code;
        /// OnLocalDeviceInfoChanged does that.
        /// </summary>
        public RelayCommand CreateQR
        {
            get
            {
                return createQR ??
                    (createQR = new RelayCommand(() =>
                    {
                        RaisePropertyChanged(nameof(QRCode));
                        RaisePropertyChanged(nameof(QRCodeImage));
                    }));
            }
        }

        /// <summary>
        /// Only this method starts the first poll; both checks begin together, the thread-pool poll
        /// almost at once and the dialog check after 10 s.
        /// </summary>
        public void CheckNetStart()
        {
            checkNetTimer.Start();

            checkNetDialogTimer.Start();
        }

        /// <summary>
        /// Used when the no-adapter dialog is answered with true: the 10-second dialog check
        /// resumes and the next poll comes 1 s later instead of 1 ms.
        /// </summary>
        private void ResetCheckNetTimers()
        {
            checkNetDialogTimer.Start();

            checkNetTimer.Interval = 1000;

            checkNetTimer.Start();
        }

        /// <summary>
        /// Runs from a success message's callback; it opens the 10-second search window that
        /// decides NoResult.
        /// </summary>
        private void CheckNetOK()
        {
            discovery.StartListen();

            discovery.StartBroadcast();

            timer?.Start();
        }

        private void checkNetDialogTimer_Tick(object sender, EventArgs e)
        {
            // Stopped at once; only the failure branch restarts it, so these 10-second checks
            // repeat until a connection or hotspot is seen.
            checkNetDialogTimer.Stop();

            var status = NetworkManager.Instance.NetworkManagerStatus;

            if (status == NetworkManagerStatus.HasConnection || status == NetworkManagerStatus.SoftAPSuccess)
            {
                checkNetDialogTimer.Stop();

                var message = new NotificationMessageAction<bool>(this, null, (result) =>
                {
                    CheckNetOK();
                });
                MessengerInstance.Send<NotificationMessageAction<bool>>(message, Tokens.NetCheckSuccessed);
            }
            else
            {
                var message = new NotificationMessageAction<bool>(this, null, (result) =>
                {
                    // A false answer to the failure message closes the app; a true answer leaves
                    // the next tick to check again.
                    if (result == false)
                    {
                        Environment.Exit(0);
                    }
                });
                MessengerInstance.Send<NotificationMessageAction<bool>>(message, Tokens.NetCheckFailed);

                checkNetDialogTimer.Start();
            }
        }

        /// <summary>
        /// Polls status on a thread-pool thread. The no-adapter and success branches marshal to the
        /// UI before touching the DispatcherTimer and sending the message.
        /// </summary>
        private void OnCheckNetTimerElapsed(object sender, ElapsedEventArgs e)
        {
            var status = NetworkManager.Instance.NetworkManagerStatus;

            switch (status)
            {
                case NetworkManagerStatus.NoAdapter:
                    {
                        DispatcherHelper.CheckBeginInvokeOnUI(() =>
                        {
                            checkNetDialogTimer.Stop();

                            var message = new NotificationMessageAction<bool>(this, null, (result) =>
                            {
                                // True retries through ResetCheckNetTimers; false exits the
                                // process.
                                if (result == true)
                                {
                                    ResetCheckNetTimers();
                                }
                                else
                                {
                                    Environment.Exit(0);
                                }
                            });
                            MessengerInstance.Send<NotificationMessageAction<bool>>(message, Tokens.NetCheckNoAdapter);
                        });
                    }
                    break;
                case NetworkManagerStatus.HasConnection:
                case NetworkManagerStatus.SoftAPSuccess:
                    {
                        DispatcherHelper.CheckBeginInvokeOnUI(() =>
                        {
                            checkNetDialogTimer.Stop();

                            var message = new NotificationMessageAction<bool>(this, null, (result) =>
                            {
                                CheckNetOK();
                            });
                            MessengerInstance.Send<NotificationMessageAction<bool>>(message, Tokens.NetCheckSuccessed);
                        });
                    }
                    break;
                // Runs on the thread-pool thread without marshalling: the hotspot is requested
                // again and the status is polled again after 1 s, for as long as it keeps failing.
                case NetworkManagerStatus.SoftAPFailed:
                    {
                        StartSoftAP();

                        checkNetTimer.Interval = 1000;

                        checkNetTimer.Start();
                    }
                    break;
                // Any other status leaves checkNetTimer stopped; only checkNetDialogTimer, if
                // still running, checks again.
                default:
                    break;
            }
        }

        private void StartSoftAP()
        {
            // --nohotspot: neither this start nor the poll's retries start the hotspot.
            if ((System.Windows.Application.Current as App)?.Options.NoHotspot == true)
            {
                return;
            }

            if (NetworkManager.Instance.HasWirelessAdapter)
            {
                // The hotspot name is CTHS_ followed by the default device name, and its
                // passphrase comes from SecureManager.
                NetworkManager.Instance.StartHostedNetwork($"CTHS_{DeviceNameHelper.DeviceDefaultName}", secureManager.HotspotPassphrase, 20000);
            }
            else
            {
                // Without a wireless adapter no hotspot is started; only the current hotspot state
                // is passed to MetricManager.CreateSoftAp.
                ServiceLocator.Current.GetInstance<MetricManager>().CreateSoftAp(NetworkManager.Instance.IsHotspotStarted);
            }
        }

        private void Discovery_DeviceStatusChanged(Device device, DeviceState state)
        {
            // Changes to Devices and NoResult go through the UI dispatcher, which
            // CheckBeginInvokeOnUI runs inline when already on it; states other than Offline and
            // Online are ignored.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                switch (state)
                {
                    case DeviceState.Offline:
                        Devices.Remove(device);
                        break;
                    case DeviceState.Online:
                        // A device coming online ends the search window early, so NoResult stays
                        // false.
                        Devices.Add(device);
                        timer?.Stop();
                        NoResult = false;
                        break;
                }
            });
        }

        private void OnLocalDeviceInfoChanged(object sender, EventArgs e)
        {
            // The code is regenerated before both notifications, so QRCode and the newly rendered
            // QRCodeImage read the new value.
            secureManager.UpdateQR();
            RaisePropertyChanged(nameof(QRCode));
            RaisePropertyChanged(nameof(QRCodeImage));
        }

        public override void Cleanup()
        {
            discovery.StopBroadcasting();
            discovery.StopListening();
            // NetworkManager.Instance is a shared static instance, so disposing it here affects
            // every other user of it.
            NetworkManager.Instance.Dispose();
            discovery.CleanUp();
            base.Cleanup();
        }
    }
}
