using System;
using Connect2.Models.Protocol;
using Connect2.Security;

namespace Connect2.Tests.Peers
{
    /// <summary>
    /// Another PC under its own device ID and name (a test picks out its request by the name):
    /// dials 127.0.0.1:51689 as the initiator, asks for the PIN check (96, plaintext) and runs the
    /// JPAKE rounds with the project's JPAKEManager in the order PasswordCheck uses; once verified,
    /// frames go through the project's AesSic.
    /// </summary>
    public class PcPeer : Peer
    {
        public const int Port = 51689;

        public PcPeer(string id = null)
            : base(id ?? "pc-" + Guid.NewGuid().ToString("N"), "Test PC " + Guid.NewGuid().ToString("N").Substring(0, 8))
        {
        }

        /// <summary>
        /// Dials and sends PasswordCheckRequire with this peer's own name.
        /// </summary>
        public void RequestPassword()
        {
            Dial(Port);
            Send(MessageType.PasswordCheckRequire, new { name = Name });
        }

        /// <summary>
        /// Answers the receiver's rounds; true with the key set, or false after sending
        /// PasswordCheckError when the peer's round 3 does not validate (a wrong PIN).
        /// </summary>
        public bool RunPasswordCheck(string pin)
        {
            var jpake = new JPAKEManager(Id, pin);
            var first = jpake.GetFirstPayload();
            try
            {
                var second = jpake.GetNextPayload(ReceivePayload(PayloadState.Round1));
                SendPayload(first, PayloadState.Round2);
                var third = jpake.GetNextPayload(ReceivePayload(PayloadState.Round3));
                SendPayload(second, PayloadState.Round4);
                jpake.GetNextPayload(ReceivePayload(PayloadState.RoundFinished));
                SendPayload(third, PayloadState.RoundFinished);
            }
            catch (KeyAgreementException)
            {
                Send(MessageType.PasswordCheckError, new { name = Name });
                return false;
            }
            var aes = new AesSic(jpake.GetSymmetricKey());
            Encrypt = aes.Encrypt;
            Decrypt = aes.Decrypt;
            return true;
        }

        /// <summary>
        /// Sends Connect (devicetype 1), encrypted once keyed.
        /// </summary>
        public void SendConnect()
        {
            Send(MessageType.Connect, ConnectBody(1));
        }

        private byte[] ReceivePayload(PayloadState state)
        {
            var json = Expect(MessageType.PasswordCheckContent).Json;
            if ((int)json["PayloadState"] != (int)state)
            {
                throw new InvalidOperationException("expected " + state + ", got " + json);
            }
            return Convert.FromBase64String((string)json["Payload"]);
        }

        private void SendPayload(byte[] payload, PayloadState state)
        {
            Send(MessageType.PasswordCheckContent, new { Payload = payload, PayloadState = (int)state });
        }
    }
}
