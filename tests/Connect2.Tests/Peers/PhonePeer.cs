using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Connect2.Models.Protocol;

namespace Connect2.Tests.Peers
{
    /// <summary>
    /// A phone as the QR code tells it: decodes the QR text (every char XOR 43, "k:v" lines),
    /// derives its key from s2 (PBKDF2-HMAC-SHA1 of the Latin-1 seed, 16 zero bytes of salt, 1000
    /// rounds, 32 bytes) and encrypts every frame from the first with AES-256-CTR, IV 0, the
    /// counter restarting at each frame. Dials 127.0.0.1:51690.
    /// </summary>
    public class PhonePeer : Peer
    {
        public const int Port = 51690;

        public PhonePeer(string qrText, string id = null)
            : base(id ?? "phone-" + Guid.NewGuid().ToString("N"), "Test Phone")
        {
            var fields = new string(qrText.Select(c => (char)(c ^ 43)).ToArray())
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { ':' }, 2))
                .ToDictionary(kv => kv[0], kv => kv[1]);
            Random = fields["r"];
            var seed = Encoding.GetEncoding("ISO-8859-1").GetString(Convert.FromBase64String(fields["s2"]));
            Key = new Rfc2898DeriveBytes(seed, new byte[16], 1000).GetBytes(32);

            var counters = new byte[FrameLength];
            for (int block = 0; block < FrameLength / 16; block++)
            {
                counters[block * 16 + 14] = (byte)(block >> 8);
                counters[block * 16 + 15] = (byte)block;
            }
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = Key;
                var keystream = aes.CreateEncryptor().TransformFinalBlock(counters, 0, FrameLength);
                Encrypt = Decrypt = frame => frame.Select((b, i) => (byte)(b ^ keystream[i])).ToArray();
            }
        }

        /// <summary>
        /// The QR's "r", which the phone sends back in its Connect.
        /// </summary>
        public string Random { get; }

        public byte[] Key { get; }

        /// <summary>
        /// Dials the PC and sends Connect (devicetype 2) with the QR's random.
        /// </summary>
        public void Connect()
        {
            Dial(Port);
            Send(MessageType.Connect, ConnectBody(2, Random));
        }
    }
}
