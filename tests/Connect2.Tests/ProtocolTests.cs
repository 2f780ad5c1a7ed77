using Connect2.Models.Protocol;
using Xunit;

namespace Connect2.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void ThumbnailFrameRoundTripsWithAOneByteResponse()
        {
            var sent = new ThumbnailMessage("phone-1", "media-7", PullResponse.NotFound, new byte[] { 1, 2, 3 });

            var bytes = sent.ToBytes();
            var received = ThumbnailMessage.FromBytes(bytes);

            // Two length-prefixed UTF-16 ids, then the response in one byte.
            Assert.Equal((byte)PullResponse.NotFound, bytes[4 + 14 + 4 + 14]);
            Assert.Equal("phone-1", received.ID);
            Assert.Equal("media-7", received.MediaId);
            Assert.Equal(PullResponse.NotFound, received.Response);
            Assert.Equal(new byte[] { 1, 2, 3 }, received.Thumbnail);
        }
    }
}
