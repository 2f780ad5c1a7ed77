/*
 * Checks that AesSic starts its counter anew for each frame: the same key and frame give equal
 * ciphertexts on consecutive calls, and a separate receiver with the key decrypts the second.
 */
using System.Linq;
using Connect2.Security;
using Xunit;

namespace Connect2.Tests
{
    public class CipherTests
    {
        [Fact]
        public void AesSicRestartsTheCounterForEveryFrame()
        {
            var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            // 8192 bytes make 512 AES blocks, so the counter advances many times within the frame.
            var frame = Enumerable.Range(0, 8192).Select(i => (byte)(i % 251)).ToArray();
            var sender = new AesSic(key);
            var receiver = new AesSic(key);

            var first = sender.Encrypt(frame);
            var second = sender.Encrypt(frame);

            Assert.NotEqual(frame, first);
            Assert.Equal(first, second);
            Assert.Equal(frame, receiver.Decrypt(second));
        }
    }
}
