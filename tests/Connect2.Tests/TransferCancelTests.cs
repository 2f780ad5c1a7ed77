/*
 * Runs two cancellations against a paired loopback PC. In the first, the app receives a two-item
 * list and three frames of the large item, and CancelRange must send CancelTransfer, mark the item
 * and close its write stream. Frames sent after that must be dropped, and the small second item's
 * TransferComplete shows the point by which they have been handled. In the second, the app sends
 * an 8 MiB file, and the peer's CancelTransfer must stop it and release its read stream.
 */
using System;
using System.IO;
using System.Linq;
using Connect2.Models.Core;
using Connect2.Models.Protocol;
using Connect2.Tests.Peers;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// Cancelling one item, from this side or from the peer: both sides stop it.
    /// </summary>
    public class TransferCancelTests : IDisposable
    {
        private readonly TransferLoopback app = new TransferLoopback();

        public void Dispose()
        {
            app.Dispose();
        }

        [Fact]
        public void ReceiveCancelledHereStopsOnBothSides()
        {
            // A data frame's whole body is 8184 bytes, so three frames carry far less than 200000
            // bytes and the item is still open when it is cancelled.
            var content = TransferLoopback.Content(200000, 10);
            var mark = TransferLoopback.Content(100, 12);
            using (var pc = new PcPeer())
            {
                var context = app.PairPc(pc);
                pc.Send(MessageType.FileList, new
                {
                    itemList = new[] { TransferLoopback.FileItemJson("big-1", @"C:\Users\pc\big.bin", content.Length), TransferLoopback.FileItemJson("mark-1", @"C:\Users\pc\mark.bin", mark.Length) },
                    totalcount = 2
                });
                var offset = TransferLoopback.SendData(pc, "big-1", "", "big.bin", content, 0, 3);
                // Waiting until TransferBytes equals the returned offset ensures all three frames
                // were written before the cancel.
                TransferLoopback.WaitUntil(() => context.ReceiveFileList.Count == 2 && context.ReceiveFileList[0].TransferBytes == offset);
                var item = (FileItem)context.ReceiveFileList[0];

                context.CancelRange(new[] { item });

                Assert.Equal("big-1", (string)pc.Expect(MessageType.CancelTransfer).Json["itemId"]);
                Assert.Equal(ItemInfoState.Cancel, item.State);
                Assert.Null(item.WriteStream);
                // Data frames are handled in order: once mark.bin is complete, the frames sent
                // before it have been dropped.
                TransferLoopback.SendData(pc, "big-1", "", "big.bin", content, offset, 3);
                TransferLoopback.SendData(pc, "mark-1", "", "mark.bin", mark);
                Assert.Equal("mark-1", (string)pc.Expect(MessageType.TransferComplete).Json["itemId"]);
                // The temp file holds exactly the pre-cancel bytes, which shows the three later
                // frames of big-1 added nothing.
                Assert.Equal(offset, new FileInfo(Path.Combine(app.Config.DefaultDir, "big.bin.connect2tmp")).Length);
            }
        }

        [Fact]
        public void SendCancelledByThePeerStopsOnBothSides()
        {
            var file = Path.Combine(app.Folder("Source"), "large.bin");
            // 8 << 20 is 8 MiB, far more than one frame, so the send is still running when the
            // peer's cancel arrives.
            File.WriteAllBytes(file, TransferLoopback.Content(8 << 20, 11));
            using (var pc = new PcPeer())
            {
                var context = app.PairPc(pc);
                var item = (FileItem)TransferLoopback.Items(file).Single();
                context.Send(new[] { item });
                pc.Expect(MessageType.FileData);

                pc.Send(MessageType.CancelTransfer, new { itemId = item.FileId });

                TransferLoopback.WaitUntil(() => item.State == ItemInfoState.Cancel);
                TransferLoopback.WaitUntil(() => item.ReadStream == null, "read stream left open");
                // Past the acknowledgement, no more of the file's frames come.
                pc.Expect(MessageType.PhoneInfo);
                // A 500 ms read that ends in Receive's IOException shows that no further FileData
                // frame came.
                Assert.Throws<IOException>(() => pc.Expect(MessageType.FileData, 500));
                Assert.Equal(ItemInfoState.Cancel, item.State);
            }
        }
    }
}
