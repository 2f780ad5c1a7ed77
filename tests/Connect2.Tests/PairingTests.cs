using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Protocol;
using Connect2.Security;
using Connect2.Tests.Peers;
using Connect2.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// Pairing as the locator joins it (ISharable = Connect2Manager, listening on 51689/51690),
    /// with a PC or phone peer on loopback. The test plays the user: it types the PIN the peer
    /// shows, and accepts a phone as ConnectionViewModel does.
    /// </summary>
    public class PairingTests
    {
        private const int Timeout = 10000;
        private const string Pin = "4711";

        private readonly ISharable sharable;
        private readonly LocalDevice local;
        private readonly SecureManager secure;
        private readonly ITrustDeviceCollection trust;

        public PairingTests()
        {
            new ViewModelLocator();
            sharable = ServiceLocator.Current.GetInstance<ISharable>();
            local = ServiceLocator.Current.GetInstance<LocalDevice>();
            secure = ServiceLocator.Current.GetInstance<SecureManager>();
            trust = ServiceLocator.Current.GetInstance<ITrustDeviceCollection>();
        }

        [Fact]
        public void PcPairsWithThePinAndExchangesAnEncryptedCommand()
        {
            using (var peer = new PcPeer())
            {
                var context = PairPc(peer);
                Assert.Equal(peer.Id, context.TargetDevice.ID);

                peer.Send(MessageType.TransferComplete, new { itemId = "no-such-item" });
                // The acknowledgement carries the app's own ID, as every other message does.
                Assert.Equal(local.ID, (string)peer.Expect(MessageType.PhoneInfo).Json["id"]);
            }
        }

        [Fact]
        public void FramesRoundTripBetweenAPeerAndTheApp()
        {
            using (var peer = new PcPeer())
            {
                var context = TransferLoopback.Requested(sharable, () =>
                {
                    peer.Dial(PcPeer.Port);
                    peer.Send(MessageType.PasswordCheckRequire, new { name = "Grüße-PC ✓" });
                }, device => device.UserName == "Grüße-PC ✓");
                Assert.Equal("Grüße-PC ✓", context.TargetDevice.UserName);

                context.Password = Pin;
                var frame = peer.Receive();
                Assert.Equal(1, frame.PacketType);
                Assert.Equal(MessageType.PasswordCheckContent, frame.Type);
                Assert.Equal((int)PayloadState.Round1, (int)frame.Json["PayloadState"]);
                // The JPAKE round inside: base64 of UTF-8 JSON with a BOM, naming the app's ID.
                var round = Encoding.UTF8.GetString(Convert.FromBase64String((string)frame.Json["Payload"]));
                Assert.Equal(local.ID, (string)JObject.Parse(round.TrimStart('\uFEFF'))["ParticipantID"]);
            }
        }

        [Fact]
        public void WrongPinEndsInSecuredVerifyFailed()
        {
            using (var peer = new PcPeer())
            {
                var context = TransferLoopback.Requested(sharable, peer.RequestPassword, device => device.UserName == peer.Name);
                context.Password = "1234";
                Assert.False(peer.RunPasswordCheck(Pin));
                WaitFor(context, ContextState.SecuredVerifyFailed);
            }
        }

        [Fact]
        public void PhoneKeyedFromTheQrIsAcceptedAndStaysTrustedForItsNextConnection()
        {
            var phoneId = "phone-" + Guid.NewGuid().ToString("N");
            var qr = secure.CurrentQR;
            try
            {
                using (var phone = new PhonePeer(qr, phoneId))
                {
                    var context = AcceptPhone(phone.Connect, phone);
                    Assert.Contains(trust.TrustDevices, d => d.ID == phoneId);
                    phone.Send(MessageType.Disconnect, new { });
                    WaitFor(context, ContextState.Disconnected);
                }

                // No QR was shown since, so no temp key is stored: the phone's own stored key
                // opens the channel, and its place in the trust list (no random) gets it accepted.
                using (var phone = new PhonePeer(qr, phoneId))
                {
                    AcceptPhone(() =>
                    {
                        phone.Dial(PhonePeer.Port);
                        phone.Send(MessageType.Connect, phone.ConnectBody(2));
                    }, phone);
                }
            }
            finally
            {
                trust.Remove(phoneId);
            }
        }

        [Fact]
        public void RejectBeforeThePinReachesThePeerAsAPasswordCheckCancel()
        {
            using (var peer = new PcPeer())
            {
                var context = TransferLoopback.Requested(sharable, peer.RequestPassword, device => device.UserName == peer.Name);
                sharable.Reject(context);
                peer.Expect(MessageType.PasswordCheckCancel);
                WaitFor(context, ContextState.Canceled);
            }
        }

        [Fact]
        public void RejectOnceSecuredSendsRejectToThePeer()
        {
            using (var peer = new PcPeer())
            {
                var context = PairPc(peer, false);
                sharable.Reject(context);
                peer.Expect(MessageType.Reject);
            }
        }

        [Fact]
        public void CancelOnceSecuredReachesThePeerAsCancel()
        {
            using (var peer = new PcPeer())
            {
                var context = PairPc(peer, false);
                sharable.CancelConnect(context);
                peer.Expect(MessageType.Cancel);
                WaitFor(context, ContextState.Canceled);
            }
        }

        [Fact]
        public void DisconnectReachesThePeer()
        {
            using (var peer = new PcPeer())
            {
                var context = PairPc(peer);
                sharable.Disconnect(context);
                peer.Expect(MessageType.Disconnect);
                Assert.Equal(ContextState.Disconnected, context.State);
            }
        }

        [Fact]
        public void UnpairReachesThePhoneAndForgetsItsTrustAndKey()
        {
            var phoneId = "phone-" + Guid.NewGuid().ToString("N");
            var keys = secure.GetAllKeys().Count();
            using (var phone = new PhonePeer(secure.CurrentQR, phoneId))
            {
                var context = AcceptPhone(phone.Connect, phone);
                Assert.Equal(keys + 1, secure.GetAllKeys().Count());

                sharable.Unpair(context);
                phone.Expect(MessageType.Unpair);
                Assert.Equal(ContextState.Disconnected, context.State);
                Assert.DoesNotContain(trust.TrustDevices, d => d.ID == phoneId);
                Assert.Equal(keys, secure.GetAllKeys().Count());
            }
        }

        [Fact]
        public void CancelledDialDoesNotStopTheNextOne()
        {
            // The app dials its own desktop listener: the only PC on loopback with the fixed port.
            var self = new Device { ID = "dial-test", UserName = "Self", IPAddress = "127.0.0.1", Type = DeviceType.Desktop };
            var cancelled = sharable.Initialize(self);
            sharable.CancelConnect(cancelled);
            WaitFor(cancelled, ContextState.Canceled);

            var context = sharable.Initialize(self);
            // Dialled without the test's synchronization context, as the channel's workers would
            // otherwise count as the test's pending operations, which xunit waits for (a Task.Run
            // waited on may run inline, on the test's thread).
            var incoming = TransferLoopback.Requested(sharable, () =>
            {
                var test = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(null);
                try
                {
                    Assert.True(sharable.Connect(context));
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(test);
                }
            }, device => device.UserName == local.UserName);
            Assert.Equal(local.UserName, incoming.TargetDevice.UserName);

            // Declined like any request: the dialling side ends Rejected.
            sharable.Reject(incoming);
            WaitFor(context, ContextState.Rejected);
        }

        /// <summary>
        /// The peer asks for the PIN check, the user types the PIN it shows, and both sides
        /// agree a key; with connect the peer then sends Connect and is accepted.
        /// </summary>
        private CoreContext PairPc(PcPeer peer, bool connect = true)
        {
            var context = TransferLoopback.Requested(sharable, peer.RequestPassword, device => device.UserName == peer.Name);
            context.Password = Pin;
            Assert.True(peer.RunPasswordCheck(Pin));
            WaitFor(context, ContextState.SecuredConnected);
            if (connect)
            {
                peer.SendConnect();
                peer.Expect(MessageType.Accept);
                WaitFor(context, ContextState.Connected);
            }
            return context;
        }

        /// <summary>
        /// A phone's request is accepted as ConnectionViewModel does it; the phone then gets
        /// Accept and the PhoneInfo request.
        /// </summary>
        private CoreContext AcceptPhone(Action connect, PhonePeer phone)
        {
            var context = TransferLoopback.Requested(sharable, connect, device => device.ID == phone.Id);
            Assert.Equal(phone.Id, context.TargetDevice.ID);
            sharable.Accept(context);
            phone.Expect(MessageType.Accept);
            phone.Expect(MessageType.PhoneInfo);
            WaitFor(context, ContextState.Connected);
            return context;
        }

        private static void WaitFor(CoreContext context, ContextState state)
        {
            var end = DateTime.UtcNow.AddMilliseconds(Timeout);
            while (context.State != state && DateTime.UtcNow < end)
            {
                Thread.Sleep(10);
            }
            Assert.Equal(state, context.State);
        }
    }
}
