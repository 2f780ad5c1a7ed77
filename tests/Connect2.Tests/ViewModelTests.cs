using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CommonServiceLocator;
using Connect2.Foundation.Metrics;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Discovery;
using Connect2.Security;
using Connect2.Util;
using Connect2.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Xunit;
using ZXing;

namespace Connect2.Tests
{
    /// <summary>
    /// The view models that touch no WPF type, joined as App.xaml joins them (the Locator resource):
    /// their commands' model calls and the pages they send MainWindow to.
    /// </summary>
    public class ViewModelTests
    {
        private readonly ViewModelLocator locator = new ViewModelLocator();

        [Fact]
        public void MetricsConsentAcceptedThenWithdrawnFromAbout()
        {
            var config = ServiceLocator.Current.GetInstance<Configuration>();
            var metricManager = ServiceLocator.Current.GetInstance<MetricManager>();
            var pages = new List<Uri>();
            var recipient = new object();
            Messenger.Default.Register<Uri>(recipient, "NavigationToken", pages.Add);
            var wasCollecting = config.IsCollelctMetrics;
            try
            {
                // First run: accepting opts in and goes on to the network check.
                locator.Metrics.Accept.Execute(null);
                Assert.True(config.IsCollelctMetrics);
                Assert.True(metricManager.IsEnabled);
                Assert.Equal(UriBase.GetPage("ConfigureChannel"), pages.Last());

                // About's checkbox withdraws consent: reporting stops and the user is asked again.
                locator.Metrics.IsCollelctMetrics = false;
                Assert.False(config.IsCollelctMetrics);
                Assert.False(metricManager.IsEnabled);
                Assert.Equal(UriBase.GetPage("RecomfirmRecordMetrics"), pages.Last());

                // Accepting there goes back to About.
                locator.Metrics.Accept.Execute(null);
                Assert.True(config.IsCollelctMetrics);
                Assert.Equal(UriBase.GetPage("About"), pages.Last());
            }
            finally
            {
                Messenger.Default.Unregister(recipient);
                config.IsCollelctMetrics = wasCollecting;
                metricManager.IsEnabled = false;
            }
        }

        [Fact]
        public void HomeQRCodeIsMadeAnewWhenTheDeviceIsRenamed()
        {
            // App.OnStartup does this before any view model that uses the UI dispatcher.
            DispatcherHelper.Initialize();
            var discover = locator.Discover;
            var setting = locator.Setting;
            var oldName = setting.Name;
            var oldQR = discover.QRCode;
            var changed = new List<string>();
            discover.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            try
            {
                setting.Name = "Renamed test PC";
                setting.Save.Execute(null);

                Assert.Contains("QRCode", changed);
                Assert.Contains("QRCodeImage", changed);
                Assert.NotEqual(oldQR, discover.QRCode);
                // The page's image (QRCodeImage, up to the bitmap that ToBitmapSource turns into
                // it on Windows) reads back as the exact pairing text.
                using (Bitmap image = discover.QRCodeBitmap())
                {
                    Assert.Equal(discover.QRCode, new BarcodeReader().Decode(image)?.Text);
                }
            }
            finally
            {
                setting.Name = oldName;
                setting.Save.Execute(null);
                // Nothing runs the UI dispatcher here, and Mono lacks the BeginInvoke that
                // DispatcherHelper posts with: the view model (a singleton) stops listening to
                // discovery, so that later discovery events do not end in its handler.
                ServiceLocator.Current.GetInstance<IDiscovery>().DeviceStatusChanged -=
                    (Action<Device, DeviceState>)Delegate.CreateDelegate(typeof(Action<Device, DeviceState>), discover, "Discovery_DeviceStatusChanged");
            }
        }

        [Fact]
        public void SettingsKeepTheNameAndRemoveATrustedPhoneWithItsKey()
        {
            var config = ServiceLocator.Current.GetInstance<Configuration>();
            var secureManager = ServiceLocator.Current.GetInstance<SecureManager>();
            var trustDevices = ServiceLocator.Current.GetInstance<ITrustDeviceCollection>();
            var setting = locator.Setting;
            var oldName = setting.Name;
            var phone = new TrustDevice { ID = "viewmodel-test-phone", Name = "Test phone" };
            var keys = secureManager.GetAllKeys().Count();
            // A pairing phone is trusted with the key of the QR code it scanned.
            Assert.NotNull(secureManager.CurrentQR);
            trustDevices.Add(phone);
            try
            {
                Assert.Equal(keys + 1, secureManager.GetAllKeys().Count());

                setting.Name = "Settings test PC";
                setting.Save.Execute(null);
                config.Reload();
                Assert.Equal("Settings test PC", setting.Name);

                setting.Load.Execute(null);
                var listed = Assert.Single(setting.TrustDevices, d => d.ID == phone.ID);
                setting.Remove.Execute(listed);

                Assert.DoesNotContain(setting.TrustDevices, d => d.ID == phone.ID);
                Assert.DoesNotContain(new PeerMobileIDManager(secureManager).TrustDevices, d => d.ID == phone.ID);
                Assert.Equal(keys, secureManager.GetAllKeys().Count());
            }
            finally
            {
                trustDevices.Remove(phone.ID);
                setting.Name = oldName;
                setting.Save.Execute(null);
            }
        }
    }
}
