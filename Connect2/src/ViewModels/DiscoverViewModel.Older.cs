/*
 * Builds the list of discovered devices and the pairing QR code. The constructor subscribes to
 * discovery, starts listening and broadcasting, and starts a 10-second timer that sets NoResult if
 * no device has appeared by then. When a wireless adapter is present, it also starts a hosted
 * network. Device status events update Devices on the UI thread. Local device changes rebuild the
 * QR code and restart the mobile broadcast. Cleanup stops discovery and disposes the network
 * manager.
 */
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Discovery;
using Connect2.Models.Network;
using Connect2.Security;
using Connect2.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Connect2.ViewModels
{
    public class DiscoverViewModel : ViewModelBase
    {
        private IDiscovery discovery;
        private SecureManager secureManager;
        private LocalDevice localDevice;
        private bool noResult;

        private DispatcherTimer timer;

        public DiscoverViewModel(IDiscovery discovery, SecureManager secureManager, LocalDevice localDevice)
        {
            this.discovery = discovery;
            this.secureManager = secureManager;
            this.localDevice = localDevice;
            this.localDevice.DeviceInfoChanged += OnLocalDeviceInfoChanged;

            // The tick runs on the UI dispatcher and stops its own timer, so it fires once.
            // NoResult becomes true only if Devices is still empty at that point.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Normal,
                (sender, args) =>
                {
                    (sender as DispatcherTimer)?.Stop();
                    NoResult = Devices.Count == 0;
                }, DispatcherHelper.UIDispatcher);

            // The handler is attached before StartListen, so status changes raised right after
            // listening begins are not missed.
            this.discovery.DeviceStatusChanged += Discovery_DeviceStatusChanged;
            this.discovery.StartListen();
            this.discovery.StartBroadcast();
            timer?.Start();

            if (NetworkManager.Instance.HasWirelessAdapter)
            {
                // The network name is "CTHS_" followed by the default device name, and the
                // passphrase comes from secureManager.
                NetworkManager.Instance.StartHostedNetwork(string.Format("{0}_{1}", "CTHS", DeviceNameHelper.DeviceDefaultName), secureManager.HotspotPassphrase, 20000);
            }
        }

        public string QRCode
        {
            // Only reads the stored code. CreateQR just raises a change notification; regeneration
            // happens only in OnLocalDeviceInfoChanged through UpdateQR.
            get { return secureManager.CurrentQR; }
        }
        public bool NoResult
        {
            get
            {
                return noResult;
            }
            set
            {
                Set<bool>("NoResult", ref noResult, value, false);
            }
        }
        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();

        public RelayCommand CreateQR
        {
            get
            {
                return createQR ?? (createQR = new RelayCommand(() =>
                {
                    this.RaisePropertyChanged("QRCode");
                }));
            }
        }

        private void Discovery_DeviceStatusChanged(Device device, DeviceState state)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Online adds the device and cancels the no-result timeout, and Offline removes
                // it. Any other state leaves the list unchanged.
                switch (state)
                {
                    case DeviceState.Offline:
                        Devices.Remove(device);
                        break;
                    case DeviceState.Online:
                        Devices.Add(device);
                        timer?.Stop();
                        NoResult = false;
                        break;
                }
            });
        }

        private void OnLocalDeviceInfoChanged(object sender, EventArgs e)
        {
            // The QR code is rebuilt before the change notification, so bound views read the new
            // value.
            secureManager.UpdateQR();
            this.RaisePropertyChanged("QRCode");
            discovery.RestartMobileBroadcast();
        }

        private RelayCommand createQR;

        public override void Cleanup()
        {
            // Broadcasting and listening stop before the network manager is disposed and discovery
            // is cleaned up.
            discovery.StopBroadcasting();
            discovery.StopListening();
            NetworkManager.Instance.Dispose();
            discovery.CleanUp();
            base.Cleanup();
        }
    }
}
