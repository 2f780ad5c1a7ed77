/*
 * TransferLoopback builds the app through ViewModelLocator and points its five configured folders
 * at a temporary root. It plays the user's part in pairing with a PcPeer by PIN or a PhonePeer by
 * QR. Its static helpers frame file data the way the app's sender does, gather received data
 * frames into byte arrays by path, and poll conditions under a shared 10-second limit. Each
 * TransferTests test owns one TransferLoopback, whose Dispose writes the saved folder settings
 * back and deletes the root. The tests cover sending files and folders to a PC, receiving a
 * folder, resuming after a cut connection, a leftover temp file, a failed send and a phone's
 * free-space reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Protocol;
using ApplicationSettingsBase = System.Configuration.ApplicationSettingsBase;
using Connect2.Util;
using Connect2.Security;
using Connect2.Tests.Peers;
using Connect2.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// The app as the locator joins it, with its configured folders (Settings) in a temporary
    /// folder, and the user's part in pairing with a loopback PC or phone peer.
    /// </summary>
    public sealed class TransferLoopback : IDisposable
    {
        /// <summary>
        /// This is the shared bound for Requested, ReceiveData and WaitUntil alike.
        /// </summary>
        public const int Timeout = 10000;
        /// <summary>
        /// PairPc uses this value both as the PIN the user types and as the one the peer runs its
        /// rounds with; the resume tests type the same value literally.
        /// </summary>
        private const string Pin = "4711";
        /// <summary>
        /// These are the settings names whose stored values the constructor saves and Dispose
        /// writes back, index by index with saved.
        /// </summary>
        private static readonly string[] Folders = { "DefaultDir", "DefaultPicturesDir", "DefaultMusicsDir", "DefaultVideoDir", "DefaultPhoneFilesDir" };
        private readonly ApplicationSettingsBase settings;
        private readonly object[] saved;

        /// <summary>
        /// The folders are set as the settings page sets them (Configuration); the stored values
        /// are put back at the end, since the stores save the settings.
        /// </summary>
        public TransferLoopback()
        {
            // The locator instance is discarded, so it is built only for its side effect, which
            // lets the GetInstance calls below resolve.
            new ViewModelLocator();
            Sharable = ServiceLocator.Current.GetInstance<ISharable>();
            Secure = ServiceLocator.Current.GetInstance<SecureManager>();
            Config = ServiceLocator.Current.GetInstance<Configuration>();
            // Settings.Default is reached by reflection in the app's assembly. Its current folder
            // values are read here, before the Config setters below change them.
            settings = (ApplicationSettingsBase)typeof(Configuration).Assembly.GetType("Connect2.Properties.Settings").GetProperty("Default").GetValue(null);
            saved = Folders.Select(name => settings[name]).ToArray();
            // Each instance gets a unique root, so one test's files never meet another's.
            Root = Path.Combine(Path.GetTempPath(), "c2-transfer-" + Guid.NewGuid().ToString("N"));
            // Received files and folders land under DefaultDir, as the receiving tests check by
            // path.
            Config.DefaultDir = Folder("Downloads");
            Config.DefaultPicturesPath = Folder("Pictures");
            Config.DefaultMusicPath = Folder("Music");
            Config.DefaultVideosPath = Folder("Videos");
            Config.DefaultPhoneFilesPath = Folder("PhoneFiles");
        }

        public Configuration Config { get; }

        public ISharable Sharable { get; }

        public SecureManager Secure { get; }

        public string Root { get; }

        public string Folder(string name)
        {
            // CreateDirectory also succeeds when the folder already exists, so the same name
            // always yields the same path.
            return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        }

        /// <summary>
        /// The PC peer asks for the PIN check, the user types the PIN, the peer connects.
        /// </summary>
        public CoreContext PairPc(PcPeer peer)
        {
            // The PC's request is picked out by its name, which each PcPeer makes unique, even
            // when two peers share a device ID.
            var context = Requested(Sharable, peer.RequestPassword, device => device.UserName == peer.Name);
            // Setting the password stands for the user typing the PIN. Had the two sides used
            // different PINs, RunPasswordCheck would return false and the assertion would fail.
            context.Password = Pin;
            Assert.True(peer.RunPasswordCheck(Pin));
            peer.SendConnect();
            // Accept comes encrypted with the new key, so reading it also shows both sides agree
            // on the key; a mismatched key would surface as bad magic in Receive.
            peer.Expect(MessageType.Accept);
            WaitUntil(() => context.State == ContextState.Connected);
            return context;
        }

        /// <summary>
        /// The phone keyed from the QR connects and is accepted as ConnectionViewModel does.
        /// </summary>
        public CoreContext PairPhone(PhonePeer phone)
        {
            var context = Requested(Sharable, phone.Connect, device => device.ID == phone.Id);
            // This stands for the user confirming the phone; the phone is already keyed from the
            // QR, so there is no PIN step.
            Sharable.Accept(context);
            phone.Expect(MessageType.Accept);
            WaitUntil(() => context.State == ContextState.Connected);
            return context;
        }

        /// <summary>
        /// The request that start makes: the first PeerRequested whose device is ours (a PC's
        /// request carries its name, a phone's its ID), not one left over from an earlier test.
        /// </summary>
        public static CoreContext Requested(ISharable sharable, Action start, Func<Device, bool> ours)
        {
            // Only the first matching request sets the result; TrySetResult ignores any later
            // match instead of throwing.
            var requested = new TaskCompletionSource<CoreContext>();
            Action<CoreContext> handler = context =>
            {
                if (ours(context.TargetDevice))
                {
                    requested.TrySetResult(context);
                }
            };
            // The handler is attached before start runs, so a request raised during start is not
            // missed. It is removed in finally, so it cannot catch a later test's requests.
            sharable.PeerRequested += handler;
            try
            {
                start();
                // Wait returns false once Timeout ms pass with no matching request, and the
                // assertion then fails with its message.
                Assert.True(requested.Task.Wait(Timeout), "no PeerRequested");
                return requested.Task.Result;
            }
            finally
            {
                sharable.PeerRequested -= handler;
            }
        }

        /// <summary>
        /// The items ConnectionViewModel.SendFiles builds for the chosen paths.
        /// </summary>
        public static List<ItemInfoBase> Items(params string[] paths)
        {
            return paths.Select(path =>
            {
                // A path that exists as a file becomes a FileItem; any other path, including a
                // missing one, becomes a DirectoryItem.
                ItemInfoBase item = File.Exists(path) ? (ItemInfoBase)new FileItem(new FileInfo(path)) : new DirectoryItem(path);
                item.Length = item.ActualLength;
                item.RelativePath = string.Empty;
                item.State = ItemInfoState.Pending;
                return item;
            }).ToList();
        }

        public static byte[] Content(int length, int seed)
        {
            var bytes = new byte[length];
            // A fixed seed gives the same bytes on every run, and tests pass distinct seeds so
            // their files differ.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        public static JObject FileItemJson(string fileId, string fullName, long length, string mediaStoreId = null, int type = 1)
        {
            // The tests pass type 1 for a file and type 2 for a folder; a null mediaStoreId goes
            // into the JSON as null.
            return JObject.FromObject(new { type, fileId, fullName, length, mediastoreid = mediaStoreId, relativePath = "" });
        }

        /// <summary>
        /// The peer sends one item's bytes from offset on, as the app's own sender frames them;
        /// at most frames frames. Returns the next offset.
        /// </summary>
        public static long SendData(Peer peer, string fileId, string relativePath, string name, byte[] content, long offset = 0, int frames = int.MaxValue)
        {
            // The loop stops after frames frames or at the end of content. The i == 0 case still
            // sends one frame for an empty content, so a zero-byte file is announced too.
            for (int i = 0; i < frames && (offset < content.Length || (content.Length == 0 && i == 0)); i++)
            {
                var msg = new FileDataMessage(peer.Id, fileId, relativePath, name) { Offset = offset, FileLength = content.Length };
                // Each frame takes up to DataLength bytes from offset. The last frame may be
                // shorter, and BuffLength records its real size so offset moves by exactly what
                // was sent.
                msg.Data = content.Skip((int)offset).Take(msg.DataLength).ToArray();
                msg.BuffLength = msg.Data.Length;
                peer.SendData(MessageType.FileData, msg.ToBytes());
                // Chained calls continue where the previous one stopped: the cancel test passes
                // the offset returned after three frames as the start of the next three.
                offset += msg.BuffLength;
            }
            return offset;
        }

        /// <summary>
        /// The peer reads FileData frames until total bytes have come, and places them by
        /// relative path + name at their offsets. Commands may overtake data (the app sends them
        /// first): those of the type named are kept in commands.
        /// </summary>
        public static Dictionary<string, byte[]> ReceiveData(Peer peer, long total, Dictionary<string, byte[]> files = null, Action<FileDataMessage> seen = null, MessageType? command = null, List<Frame> commands = null)
        {
            // Passing an existing dictionary lets a resumed transfer add to bytes that were
            // already placed.
            files = files ?? new Dictionary<string, byte[]>();
            var end = DateTime.UtcNow.AddMilliseconds(Timeout);
            for (long got = 0; got < total;)
            {
                // Each read gets only the time left before the shared deadline, at least 1 ms, so
                // the whole loop rather than each frame is bounded. Running out surfaces as
                // Receive's IOException.
                var frame = peer.Receive(Math.Max((int)(end - DateTime.UtcNow).TotalMilliseconds, 1));
                // When command is null no frame type equals it, so commands may then be null.
                if (frame.PacketType == 1 && frame.Type == command)
                {
                    commands.Add(frame);
                }
                // Frames of other packet or message types are skipped and do not count toward
                // total.
                if (frame.PacketType != 2 || frame.Type != MessageType.FileData)
                {
                    continue;
                }
                var msg = FileDataMessage.FromBytes(frame.Body);
                seen?.Invoke(msg);
                // Keys join relative path and name, so a child in sub gives "sub\\b.bin". A file's
                // buffer is sized once from FileLength on its first frame.
                var key = msg.RelativePath + msg.FileName;
                byte[] file;
                if (!files.TryGetValue(key, out file))
                {
                    file = files[key] = new byte[msg.FileLength];
                }
                Array.Copy(msg.Data, 0, file, msg.Offset, msg.BuffLength);
                // got counts bytes, not frames, so total must equal the bytes still to come, or
                // the loop runs until the deadline.
                got += msg.BuffLength;
            }
            return files;
        }

        public static void WaitUntil(Func<bool> condition, string what = null)
        {
            var end = DateTime.UtcNow.AddMilliseconds(Timeout);
            // The loop polls every 10 ms. The last condition() call decides the result, so a
            // condition that turns true right at the deadline still passes.
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(10);
            }
            Assert.True(condition(), what ?? "timed out");
        }

        public void Dispose()
        {
            // The saved values go back before Save, so the original folders are what get stored,
            // not the temporary ones.
            for (int i = 0; i < Folders.Length; i++)
            {
                settings[Folders[i]] = saved[i];
            }
            settings.Save();
            // The recursive delete removes everything the test wrote under the root.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Sending to and receiving from a loopback PC or phone through the CoreContext the app pairs.
    /// </summary>
    public class TransferTests : IDisposable
    {
        private readonly TransferLoopback app = new TransferLoopback();

        public void Dispose()
        {
            app.Dispose();
        }

        [Fact]
        public void FileAndFolderSentToAPcArriveWhole()
        {
            var source = app.Folder("Source");
            var file = Path.Combine(source, "report.bin");
            File.WriteAllBytes(file, TransferLoopback.Content(30000, 1));
            var album = Directory.CreateDirectory(Path.Combine(source, "Album")).FullName;
            File.WriteAllBytes(Path.Combine(album, "a.bin"), TransferLoopback.Content(20000, 2));
            Directory.CreateDirectory(Path.Combine(album, "sub", "empty"));
            // The sizes are 30000 + 20000 + 9000 = 59000 bytes in all, the total passed to
            // ReceiveData below; sub/empty holds no file.
            File.WriteAllBytes(Path.Combine(album, "sub", "b.bin"), TransferLoopback.Content(9000, 3));

            using (var pc = new PcPeer())
            {
                var context = app.PairPc(pc);
                var items = TransferLoopback.Items(file, album);
                context.Send(items);

                var list = (JArray)pc.Expect(MessageType.FileList).Json["itemList"];
                // The FileList names the two top-level items in the order they were passed to
                // Send.
                Assert.Equal(new[] { items[0].FileId, items[1].FileId }, list.Select(i => (string)i["fileId"]));
                var folders = new List<Frame>();
                // FolderData is a command, so it may arrive among the data frames. ReceiveData
                // keeps any that arrive while it reads, and the next line reads one only if none
                // came.
                var received = TransferLoopback.ReceiveData(pc, 59000, command: MessageType.FolderData, commands: folders);
                var empty = (folders.FirstOrDefault() ?? pc.Expect(MessageType.FolderData)).Json;
                // The peer acknowledges each top-level item, and the wait below expects every item
                // to reach Completed after that.
                items.ForEach(item => pc.Send(MessageType.TransferComplete, new { itemId = item.FileId }));

                TransferLoopback.WaitUntil(() => items.All(item => item.State == ItemInfoState.Completed));
                Assert.Equal(File.ReadAllBytes(file), received["report.bin"]);
                Assert.Equal(File.ReadAllBytes(Path.Combine(album, "a.bin")), received["a.bin"]);
                // The child file in sub carries the relative path "sub\\" ahead of its name.
                Assert.Equal(File.ReadAllBytes(Path.Combine(album, "sub", "b.bin")), received["sub\\b.bin"]);
                Assert.Equal("empty", (string)empty["name"]);
                // The empty folder's record names the folder itself and points back to the
                // top-level item's ID.
                Assert.Equal(items[1].FileId, (string)empty["folderId"]);
                // Every file read for the folder has let its stream go.
                Assert.All(((DirectoryItem)items[1]).Children.OfType<FileItem>(), child => Assert.Null(child.ReadStream));
                Assert.Null(((FileItem)items[0]).ReadStream);
            }
        }

        [Fact]
        public void FolderFromAPcLandsUnderDefaultDir()
        {
            // The two files total 10000 + 17000 = 27000 bytes, the folder length announced in the
            // FileList.
            var a = TransferLoopback.Content(10000, 4);
            var b = TransferLoopback.Content(17000, 5);
            using (var pc = new PcPeer())
            {
                var context = app.PairPc(pc);
                // Type 2 marks the item as a folder, and the check below finds it as Album, the
                // last part of fullName, under DefaultDir.
                pc.Send(MessageType.FileList, new
                {
                    itemList = new[] { TransferLoopback.FileItemJson("album-1", @"C:\Users\pc\Album", a.Length + b.Length, type: 2) },
                    totalcount = 1
                });
                TransferLoopback.SendData(pc, "album-1", "", "a.bin", a);
                // The "sub\\" relative path places b.bin in a sub folder beneath the received
                // folder.
                TransferLoopback.SendData(pc, "album-1", @"sub\", "b.bin", b);
                pc.Send(MessageType.FolderData, new { folderId = "album-1", name = "empty", relativePath = @"sub\", isRoot = false });

                // One TransferComplete carrying the folder's ID covers both of its files.
                Assert.Equal("album-1", (string)pc.Expect(MessageType.TransferComplete).Json["itemId"]);
                var album = Path.Combine(app.Config.DefaultDir, "Album");
                Assert.Equal(a, File.ReadAllBytes(Path.Combine(album, "a.bin")));
                Assert.Equal(b, File.ReadAllBytes(Path.Combine(album, "sub", "b.bin")));
                TransferLoopback.WaitUntil(() => Directory.Exists(Path.Combine(album, "sub", "empty")), "empty folder");
                // No .connect2tmp file remains anywhere under the folder, so every temp file
                // became its final file.
                Assert.Empty(Directory.GetFiles(album, "*.connect2tmp", SearchOption.AllDirectories));
                Assert.Equal(ItemInfoState.Completed, context.ReceiveFileList.Single().State);
            }
        }

        [Fact]
        public void TransferCutOffResumesAfterTheReconnectAndCompletes()
        {
            var file = Path.Combine(app.Folder("Source"), "movie.bin");
            // 4 << 20 is 4 MiB, many more frames than the 20 read before the cut.
            var content = TransferLoopback.Content(4 << 20, 6);
            File.WriteAllBytes(file, content);
            var pcId = "pc-" + Guid.NewGuid().ToString("N");
            string runToken;
            byte[] before;
            ItemInfoBase item;

            using (var pc = new PcPeer(pcId))
            {
                // The token is kept so the reconnecting peer can send the first run's token in its
                // Connect.
                runToken = pc.RunToken;
                var context = app.PairPc(pc);
                item = TransferLoopback.Items(file).Single();
                context.Send(new[] { item });
                pc.Expect(MessageType.FileList);
                // The data of the first 20 FileData frames is joined, and before.Length is the
                // byte count the peer reports as already held.
                before = new byte[0];
                for (int i = 0; i < 20; i++)
                {
                    var msg = FileDataMessage.FromBytes(pc.Expect(MessageType.FileData).Body);
                    before = before.Concat(msg.Data).ToArray();
                }
                // Closing the socket mid-transfer must leave the context Failed and the item in
                // SocketError.
                pc.Dispose();
                TransferLoopback.WaitUntil(() => context.State == ContextState.Failed && item.State == ItemInfoState.SocketError);
            }

            // The same PC comes back in the same run (same run token): the app asks it to resume.
            using (var pc = new PcPeer(pcId))
            {
                // The second peer reuses the device ID but has a new name, and its request is
                // matched by that name.
                var context = TransferLoopback.Requested(app.Sharable, pc.RequestPassword, device => device.UserName == pc.Name);
                context.Password = "4711";
                Assert.True(pc.RunPasswordCheck("4711"));
                var connect = pc.ConnectBody(1);
                // Overwriting the fresh token with the first run's makes the app answer with
                // Resume instead of a plain Accept.
                connect["runToken"] = runToken;
                pc.Send(MessageType.Connect, connect);
                pc.Expect(MessageType.Resume);
                var resume = TransferLoopback.FileItemJson(item.FileId, file, content.Length);
                // transferredInBytes tells the app at which byte the PC's copy ends.
                resume["transferredInBytes"] = before.Length;
                pc.Send(MessageType.ResumeList, new { itemList = new[] { resume }, totalcount = 1 });

                long first = -1;
                // The buffer holds the bytes received before the cut, followed by zeros.
                // ReceiveData overwrites only the rest, so the whole file can be compared at the
                // end.
                var received = new Dictionary<string, byte[]> { { "movie.bin", before.Concat(new byte[content.Length - before.Length]).ToArray() } };
                // The lambda keeps only the first frame's offset, which must equal before.Length
                // for the resume to restart at the right byte.
                TransferLoopback.ReceiveData(pc, content.Length - before.Length, received, msg => first = first < 0 ? msg.Offset : first);
                pc.Send(MessageType.TransferComplete, new { itemId = item.FileId });

                TransferLoopback.WaitUntil(() => item.State == ItemInfoState.Completed);
                Assert.Equal(before.Length, first);
                Assert.Equal(content, received["movie.bin"]);
                // The resumed item must appear in the new context's SendFileList.
                Assert.Contains(item, context.SendFileList);
            }
        }

        [Fact]
        public void FolderCutOffResumesAfterTheFilesItHadSentWhole()
        {
            var album = app.Folder("Album");
            File.WriteAllBytes(Path.Combine(album, "a.bin"), TransferLoopback.Content(20000, 9));
            // a.bin is 20000 bytes and b.bin is 4 MiB, far more than the one data frame read
            // before the cut.
            File.WriteAllBytes(Path.Combine(album, "b.bin"), TransferLoopback.Content(4 << 20, 10));
            var pcId = "pc-" + Guid.NewGuid().ToString("N");
            string runToken;
            DirectoryItem item;

            using (var pc = new PcPeer(pcId))
            {
                runToken = pc.RunToken;
                var context = app.PairPc(pc);
                // The folder item is kept after the first peer is gone, so the reconnect can name
                // its ID, its children and its length.
                item = (DirectoryItem)TransferLoopback.Items(album).Single();
                context.Send(new[] { item });
                pc.Expect(MessageType.FileList);
                pc.Expect(MessageType.FileData);
                pc.Dispose();
                TransferLoopback.WaitUntil(() => context.State == ContextState.Failed && item.State == ItemInfoState.SocketError);
            }

            // The PC comes back holding the first file whole and 1,000 bytes of the second.
            var whole = item.Children[0];
            // Children[0] is taken as the file held whole and Children[1] as the one held in part,
            // matching transferredInBytes below.
            var rest = item.Children[1];
            using (var pc = new PcPeer(pcId))
            {
                TransferLoopback.Requested(app.Sharable, pc.RequestPassword, device => device.UserName == pc.Name).Password = "4711";
                Assert.True(pc.RunPasswordCheck("4711"));
                var connect = pc.ConnectBody(1);
                connect["runToken"] = runToken;
                pc.Send(MessageType.Connect, connect);
                pc.Expect(MessageType.Resume);
                var resume = TransferLoopback.FileItemJson(item.FileId, album, item.Length, type: 2);
                // If whole is the 20000-byte file, this reports 21000 bytes: all of it plus the
                // first 1000 bytes of the next.
                resume["transferredInBytes"] = whole.Length + 1000;
                pc.Send(MessageType.ResumeList, new { itemList = new[] { resume }, totalcount = 1 });

                var offsets = new List<long>();
                // Only rest.Length - 1000 bytes are expected. The key check shows nothing of the
                // whole file was sent again, and offsets[0] shows the restart at byte 1000.
                var received = TransferLoopback.ReceiveData(pc, rest.Length - 1000, seen: msg => offsets.Add(msg.Offset));
                Assert.Equal(new[] { rest.Name }, received.Keys);
                Assert.Equal(1000, offsets[0]);
                Assert.Equal(ItemInfoState.Completed, whole.State);
            }
        }

        [Fact]
        public void FullLengthLeftoverTempFileIsRenamedNotAppendedTo()
        {
            var content = TransferLoopback.Content(12000, 7);
            // A temp file for notes.bin, already at full length, sits in DefaultDir before the
            // transfer starts.
            File.WriteAllBytes(Path.Combine(app.Config.DefaultDir, "notes.bin.connect2tmp"), content);
            using (var pc = new PcPeer())
            {
                app.PairPc(pc);
                pc.Send(MessageType.FileList, new { itemList = new[] { TransferLoopback.FileItemJson("notes-1", @"C:\Users\pc\notes.bin", content.Length) }, totalcount = 1 });
                // The same 12000 bytes are sent again. The final file must equal content, not
                // 24000 bytes, and the temp file must be gone.
                TransferLoopback.SendData(pc, "notes-1", "", "notes.bin", content);

                Assert.Equal("notes-1", (string)pc.Expect(MessageType.TransferComplete).Json["itemId"]);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(app.Config.DefaultDir, "notes.bin")));
                Assert.False(File.Exists(Path.Combine(app.Config.DefaultDir, "notes.bin.connect2tmp")));
            }
        }

        [Fact]
        public void SendThatFailsIsAnErrorOnBothSides()
        {
            var file = Path.Combine(app.Folder("Source"), "gone.bin");
            File.WriteAllBytes(file, TransferLoopback.Content(5000, 8));
            using (var pc = new PcPeer())
            {
                var context = app.PairPc(pc);
                var item = TransferLoopback.Items(file).Single();
                // Deleting the file after the item was built leaves an item whose read fails once
                // Send starts.
                File.Delete(file);
                context.Send(new[] { item });

                // The failure shows on both sides: the peer gets TransferError with the item's ID,
                // and the item's state is FileIOError.
                Assert.Equal(item.FileId, (string)pc.Expect(MessageType.TransferError).Json["itemId"]);
                Assert.Equal(ItemInfoState.FileIOError, item.State);
            }
        }

        [Fact]
        public void PhonesFreeSpaceReplyIsKept()
        {
            using (var phone = new PhonePeer(app.Secure.CurrentQR))
            {
                var context = app.PairPhone(phone);
                try
                {
                    // The app sends PhoneInfo after pairing. The reply's sizes must replace the 64
                    // GiB and 32 GiB that ConnectBody put into the phone's Connect.
                    phone.Expect(MessageType.PhoneInfo);
                    phone.Send(MessageType.PhoneInfo, new { totalSize = 5000L, availableSize = 1200L });

                    // Available size is polled first, and total size is then checked once, from
                    // the same reply.
                    TransferLoopback.WaitUntil(() => context.TargetDevice.MemoryAvailableSize == 1200);
                    Assert.Equal(5000, context.TargetDevice.MemoryTotalSize);
                }
                finally
                {
                    // Pairing made the phone trusted, so it is removed even if an assertion fails,
                    // keeping later tests free of it.
                    ServiceLocator.Current.GetInstance<ITrustDeviceCollection>().Remove(phone.Id);
                }
            }
        }
    }
}
