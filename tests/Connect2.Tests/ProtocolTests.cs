/*
 * Checks two parts of the wire format with no socket involved. A thumbnail message must survive a
 * ToBytes/FromBytes round trip, with its response stored in a single byte. A media JSON object
 * must fill both an AudioItem's common fields and its audio fields.
 */
using Connect2.Models.Core.Media;
using Connect2.Models.Protocol;
using Connect2.Util;
using Xunit;

namespace Connect2.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void ThumbnailFrameRoundTripsWithAOneByteResponse()
        {
            var sent = new ThumbnailMessage("phone-1", "media-7", PullResponse.NotFound, new byte[] { 1, 2, 3 });

            // Both ids are seven characters long, so each takes a 4-byte length plus 14 bytes of
            // UTF-16. That puts the response byte at index 4 + 14 + 4 + 14 = 36.
            var bytes = sent.ToBytes();
            var received = ThumbnailMessage.FromBytes(bytes);

            // Two length-prefixed UTF-16 ids, then the response in one byte.
            Assert.Equal((byte)PullResponse.NotFound, bytes[4 + 14 + 4 + 14]);
            Assert.Equal("phone-1", received.ID);
            Assert.Equal("media-7", received.MediaId);
            Assert.Equal(PullResponse.NotFound, received.Response);
            Assert.Equal(new byte[] { 1, 2, 3 }, received.Thumbnail);
        }

        [Fact]
        public void MediaJsonFillsTheItemAndItsKind()
        {
            var audio = Convertor.FromJson<AudioItem>("{\"id\":\"42\",\"fullpath\":\"/sdcard/Music/a.mp3\",\"size\":\"3000\",\"name\":\"a.mp3\",\"album\":\"Live\",\"duration\":185000,\"artist\":\"Band\"}");

            Assert.Equal(new[] { "42", "/sdcard/Music/a.mp3", "3000", "a.mp3" }, new[] { audio.ID, audio.FullPath, audio.Size, audio.Name });
            // The expected duration is the long 185000L, and the values are compared boxed, so
            // this holds only if Duration comes back long-typed.
            Assert.Equal(new object[] { "Live", 185000L, "Band" }, new object[] { audio.AlbumName, audio.Duration, audio.Artist });
        }
    }
}
