/*
 * Keeps random secrets in the Windows Credential Manager and derives key bytes from them with
 * PBKDF2. Each secret is stored under a target built from the current Windows user and a key name.
 * A hotspot secret is created once, at construction. A temporary secret is regenerated each time a
 * QR payload is built and is embedded in that payload with a fresh 4-byte random, the device's
 * user and hotspot names, and its sorted IP addresses. MakeTempKeyPermanent re-saves the temporary
 * secret under a device id, and GetAllKeys derives keys from the stored device secrets.
 */
using Connect2.Foundation.Helper;
using Connect2.Foundation.Util;
using Connect2.Models.Core;
using Connect2.Models.QR.v1;
using CredentialManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Connect2.Security
{
    public class SecureManager
    {
        private const string HotspotKey = "hotspot";
        private const string TempKey = "temp";
        public const int Seed1StrengthInBits = 256;
        public const int Seed2StrengthInBits = 256;

        readonly Encoding encoding;
        readonly LocalDevice localDevice;
        /// <summary>
        /// A single RNG is shared by key, PIN and QR-random generation.
        /// </summary>
        readonly RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider();
        string qrString;

        public SecureManager(LocalDevice device)
        {
            Conditions.CheckNotNull(device);

            // ISO-8859-1 maps each of the 256 byte values to exactly one character and back, so
            // random secrets survive being stored as credential password strings.
            encoding = Encoding.GetEncoding("ISO-8859-1");

            // init hotspot
            if (!CredentialExists(HotspotKey))
            {
                // Created only when missing, so later instances reuse the stored 32-byte secret.
                SaveCredential(HotspotKey, GenerateKey(32));
            }

            localDevice = device;
        }

        public string HotspotPassphrase
        {
            get
            {
                // unit 8 bit
                string passphrase = LoadCredential(HotspotKey);
                // Derives 256 bits (32 bytes) from the stored secret with 500 PBKDF2 iterations,
                // then drops the first character of the hex string.
                return StringHelper.ToHexString(DerivePBKDF2Key(passphrase, new byte[16], 500, 256)).Substring(1);
            }
        }


        /// <summary>
        /// The QR is built lazily on first read and then cached. UpdateQR replaces it, and
        /// MakeTempKeyPermanent clears it so that the next read builds a new one together with a
        /// new temporary secret.
        /// </summary>
        public string CurrentQR => qrString ?? (qrString = GenerateQR());

        public string CurrentMobileRandom { get; private set; }

        public void UpdateQR()
        {
            qrString = GenerateQR();
        }

        private string GenerateQR()
        {
            byte[] mobileRandom = new byte[4];
            provider.GetBytes(mobileRandom);
            // Each QR build overwrites the temp credential with 32 new random bytes (256 / 8), so
            // the secret in an earlier QR is no longer the stored one.
            SaveCredential(TempKey, GenerateKey(Seed2StrengthInBits / 8));
            CurrentMobileRandom = StringHelper.ToHexString(mobileRandom);
            // Addresses are sorted and joined with '#'. The hotspot secret is included only when a
            // hotspot name is set; otherwise null is passed.
            return new QRInfo(CurrentMobileRandom, localDevice.UserName, localDevice.HotspotName,
                string.Join("#", localDevice.IpEndPointExs.Select(ip => ip.IpEndPoint.Address.ToString()).OrderBy(s => s).ToArray()),
                localDevice.HotspotName != null ? LoadCredential(HotspotKey) : null,
                LoadCredential(TempKey)
                ).ToString();
        }

        public byte[] GetTempKey()
        {
            // Uses the same derivation as GetAllKeys (1000 iterations, 256 bits = 32 bytes), so
            // this key equals the one later derived from the permanent copy.
            return DerivePBKDF2Key(LoadCredential(TempKey), new byte[16], 1000, Seed2StrengthInBits);
        }

        public void MakeTempKeyPermanent(string deviceId)
        {
            // An existing credential for the device is kept unchanged, and the temp secret is left
            // in place.
            if (CredentialExists(deviceId)) return;

            string tempPassphrase = LoadCredential(TempKey);

            // Converts the password back to its original bytes with ISO-8859-1 before saving it
            // under the device id.
            SaveCredential(deviceId, encoding.GetBytes(tempPassphrase));
            DeleteCredential(TempKey);
            // Clearing the cache makes the next CurrentQR read generate a fresh temp secret.
            qrString = null;
        }

        public IEnumerable<byte[]> GetAllKeys()
        {
            // The wildcard loads every credential whose target starts with connect2; only targets
            // ending in hotspot or temp are filtered out.
            using (var credentialSet = new CredentialSet("connect2*"))
            {
                // ToList runs the query while the CredentialSet is still open.
                return credentialSet.Load()
                    .Where(credential => (!credential.Target.EndsWith(HotspotKey)) && (!credential.Target.EndsWith(TempKey)))
                    .Select(credential => DerivePBKDF2Key(credential.Password, new byte[16], 1000, Seed2StrengthInBits))
                    .ToList();
            }
        }

        public byte[] GenerateKey(int keyLength)
        {
            // The length is in bytes and must be positive and even.
            Conditions.CheckArgument(keyLength > 0 && keyLength % 2 == 0);
            var bytes = new byte[keyLength];
            provider.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Generates the PIN.
        /// </summary>
        /// <returns>A 4-digit PIN.</returns>
        public string GeneratePIN()
        {
            // Generate a new PIN
            byte[] pinBytes = new byte[4];
            provider.GetBytes(pinBytes);
            // Modulo 10000 gives 0 to 9999, padded to four digits; for example, 42 becomes "0042".
            return (BitConverter.ToUInt32(pinBytes, 0) % 10000).ToString("D4");
        }

        public byte[] DerivePBKDF2Key(string passphrase, byte[] salt, int iterations, int keyLength)
        {
            Conditions.CheckNotNull(passphrase);
            Conditions.CheckNotNull(salt);
            Conditions.CheckArgument(iterations > 0);
            // keyLength is in bits and must be a whole number of bytes; 256 gives 32 bytes.
            Conditions.CheckArgument(keyLength > 0 && keyLength % 8 == 0);

            Rfc2898DeriveBytes kgen = new Rfc2898DeriveBytes(passphrase, salt, iterations);
            return kgen.GetBytes(keyLength / 8);
        }

        public void DeleteKey(string key)
        {
            if (CredentialExists(key))
            {
                DeleteCredential(key);
            }
        }

        /// <summary>
        /// The passphrase of an encrypted SQLite file: random bytes stored under the key name,
        /// created on first use, given as hex.
        /// </summary>
        public string GetSqlitePassPhrase(string key)
        {
            if (!CredentialExists(key))
            {
                SaveCredential(key, GenerateKey(32));
            }
            // Creates 32 random bytes on first use for this key name, then returns the stored
            // bytes, recovered through ISO-8859-1, as hex.
            return StringHelper.ToHexString(encoding.GetBytes(LoadCredential(key)));
        }

        private bool CredentialExists(string key)
        {
            using (var credential = new Credential())
            {
                // The target format connect2-<Windows user>-<key> is shared by all four credential
                // helpers, so each Windows user has a separate set of secrets.
                credential.Target = $"connect2-{Environment.UserName}-{key}";
                return credential.Exists();
            }
        }

        private void SaveCredential(string key, byte[] bytes)
        {
            using (var credential = new Credential())
            {
                credential.Password = encoding.GetString(bytes);
                credential.Target = $"connect2-{Environment.UserName}-{key}";
                credential.Type = CredentialType.Generic;
                credential.PersistanceType = PersistanceType.LocalComputer;
                credential.Save();
            }
        }

        private string LoadCredential(string key)
        {
            using (var credential = new Credential())
            {
                credential.Target = $"connect2-{Environment.UserName}-{key}";
                credential.Load();
                return credential.Password;
            }
        }

        private void DeleteCredential(string key)
        {
            using (var credential = new Credential())
            {
                credential.Target = $"connect2-{Environment.UserName}-{key}";
                credential.Delete();
            }
        }
    }
}
