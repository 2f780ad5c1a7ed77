/*
 * Wraps a BouncyCastle AES counter-mode cipher pair built from one key and IV: one instance is set
 * up for encryption and one for decryption. Callers build it once and then pass whole buffers to
 * Encrypt or Decrypt. No padding is used, so output length always equals input length.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Connect2.Security
{
    /// <summary>
    /// AES in counter (SIC) mode
    /// </summary>
    public class AesSic
    {
        public const string AlgorithmName = "AES/CTR/NoPadding";
        public const int KeyLength = 32;
        public const int IVLength = 16;

        private readonly Org.BouncyCastle.Crypto.IBufferedCipher encrypter;
        private readonly Org.BouncyCastle.Crypto.IBufferedCipher decrypter;

        /// <summary>
        /// Passes a newly allocated IVLength-byte array as the IV.
        /// </summary>
        public AesSic(byte[] key) : this(key, new byte[IVLength])
        {
        }

        public AesSic(byte[] key, byte[] iv)
        {
            Foundation.Util.Conditions.CheckNotNull(key);
            // Rejects any key that is not exactly 32 bytes (AES-256) and any IV that is not
            // exactly one 16-byte AES block, before either cipher is created.
            Foundation.Util.Conditions.CheckArgument(key.Length == KeyLength);
            Foundation.Util.Conditions.CheckNotNull(iv);
            Foundation.Util.Conditions.CheckArgument(iv.Length == IVLength);

            // init encrypter
            var parameters = new ParametersWithIV(new KeyParameter(key), iv);
            encrypter = CipherUtilities.GetCipher(AlgorithmName);
            // Both ciphers share the same parameters object; true selects encryption and false
            // selects decryption.
            encrypter.Init(true, parameters);

            // init decrypter 
            decrypter = CipherUtilities.GetCipher(AlgorithmName);
            decrypter.Init(false, parameters);
        }

        public byte[] Encrypt(byte[] plainBytes)
        {
            // DoFinal processes the whole buffer in a single call.
            return encrypter.DoFinal(plainBytes);
        }

        public byte[] Decrypt(byte[] cipherBytes)
        {
            return decrypter.DoFinal(cipherBytes);
        }
    }
}
