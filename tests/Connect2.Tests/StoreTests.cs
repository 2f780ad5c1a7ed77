/*
 * Pairs a phone through the QR-keyed loopback peer and stores auto-sync settings for it. It then
 * reloads the configuration and asks fresh store instances whether the trusted name and the sync
 * kinds and action came back. Dispose removes both entries by the test's own phone ID before the
 * folders are restored.
 */
using System;
using System.Linq;
using CommonServiceLocator;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Tests.Peers;
using GalaSoft.MvvmLight.Ioc;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// The stores of trusted phones and per-phone sync settings, as the locator registers them.
    /// </summary>
    public class StoreTests : IDisposable
    {
        private readonly TransferLoopback app = new TransferLoopback();
        /// <summary>
        /// A fresh ID per test keeps these store entries apart from any others, and Dispose removes
        /// exactly them.
        /// </summary>
        private readonly string phoneId = "phone-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            ServiceLocator.Current.GetInstance<IAutoSyncCollection>().Remove(phoneId);
            ServiceLocator.Current.GetInstance<ITrustDeviceCollection>().Remove(phoneId);
            app.Dispose();
        }

        [Fact]
        public void AcceptedPhoneAndItsSyncSettingsSurviveAReloadOfTheStores()
        {
            using (var phone = new PhonePeer(app.Secure.CurrentQR, phoneId))
            {
                app.PairPhone(phone);
            }
            ServiceLocator.Current.GetInstance<IAutoSyncCollection>().AddOrUpdate(
                new AutoSyncProperty { ID = phoneId, Kinds = AutoSyncKindType.Photo | AutoSyncKindType.Video, Action = AutoSyncActionType.Move });

            app.Config.Reload();
            // GetInstanceWithoutCaching builds new store objects, so they show the reloaded state
            // rather than the instances that pairing filled.
            var trusted = SimpleIoc.Default.GetInstanceWithoutCaching<ITrustDeviceCollection>().TrustDevices.Single(d => d.ID == phoneId);
            var sync = SimpleIoc.Default.GetInstanceWithoutCaching<IAutoSyncCollection>().Get(phoneId);

            Assert.Equal("Test Phone", trusted.Name);
            Assert.Equal(AutoSyncKindType.Photo | AutoSyncKindType.Video, sync.Kinds);
            Assert.Equal(AutoSyncActionType.Move, sync.Action);
        }
    }
}
