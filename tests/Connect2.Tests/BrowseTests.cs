/*
 * Tests browsing a loopback phone through the CoreContext that TransferLoopback pairs in the
 * constructor. It covers counting items, fetching a page with its thumbnails, the virtual
 * collection view, pulling one picture, and refusing a thumbnail whose ID climbs out of its
 * folder. Each test plays the phone's side: Expect takes the app's next request of a type so the
 * test can check it, and Send or SendData answers it. Dispose removes the trust entry and the
 * phone's thumbnail folder, then disposes the loopback.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Protocol;
using Connect2.Tests.Peers;
using Connect2.Util;
using Connect2.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// Browsing a loopback phone and pulling its items, through the CoreContext the app accepts.
    /// </summary>
    public class BrowseTests : IDisposable
    {
        private readonly TransferLoopback app = new TransferLoopback();
        private readonly PhonePeer phone;
        private readonly CoreContext context;

        public BrowseTests()
        {
            phone = new PhonePeer(app.Secure.CurrentQR);
            try
            {
                // The phone is trusted during pairing; Dispose removes it again by phone.Id.
                context = app.PairPhone(phone);
            }
            catch
            {
                // xUnit does not call Dispose when the constructor throws, so the phone and the
                // loopback are released here before the failure is rethrown.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            phone.Dispose();
            ServiceLocator.Current.GetInstance<ITrustDeviceCollection>().Remove(phone.Id);
            var thumbnails = Path.Combine(ServiceLocator.Current.GetInstance<Configuration>().DefaultThumbnailPath, phone.Id);
            // The thumbnail folder exists only when a test got a thumbnail written.
            if (Directory.Exists(thumbnails))
            {
                Directory.Delete(thumbnails, true);
            }
            app.Dispose();
        }

        [Fact]
        public void BrowseGivesTheCountAPageOfItemsAndThumbnails()
        {
            var count = new TaskCompletionSource<int>();
            var page = new TaskCompletionSource<List<PhoneItemInfo>>();
            // TrySetResult keeps the first result; later events do not throw on the completed
            // task.
            context.PhoneItemsCountReceived += (type, path, n) => count.TrySetResult(n);
            context.PhoneItemsReceived += (type, path, index, items) => page.TrySetResult(items);

            // A null path asks for the whole Image collection; the phone must receive the browse
            // type as an integer.
            context.GetPhoneItemsCount(BrowseType.Image, null);
            Assert.Equal((int)BrowseType.Image, (int)phone.Expect(MessageType.BrowseCount).Json["browsetype"]);
            phone.Send(MessageType.BrowseCountResult, new { browsetype = BrowseType.Image, count = 7 });
            Assert.True(count.Task.Wait(TransferLoopback.Timeout));
            Assert.Equal(7, count.Task.Result);

            // Offset 0 and length 2 must reach the phone unchanged as the request's offset and
            // length.
            context.GetPhoneItems(BrowseType.Image, 0, 2, null);
            var request = phone.Expect(MessageType.BrowseItems).Json;
            Assert.Equal(new[] { 0, 2 }, new[] { (int)request["offset"], (int)request["length"] });
            phone.Send(MessageType.BrowseItemsResult, new
            {
                browsetype = BrowseType.Image,
                offset = 0,
                files = new[] { Picture("101", "IMG_101.jpg"), Picture("102", "IMG_102.jpg") },
                dirs = new JObject[0]
            });
            Assert.True(page.Task.Wait(TransferLoopback.Timeout));
            Assert.Equal(new[] { "IMG_101.jpg", "IMG_102.jpg" }, page.Task.Result.Select(p => p.ItemInfo.Name));

            // Pictures without a thumbnail here are asked for at once, and each lands in its folder.
            var pull = phone.Expect(MessageType.Pull).Json;
            // One thumbnail pull lists both pictures, which have no thumbnail in the phone's
            // thumbnail folder yet.
            Assert.True((bool)pull["thumbnail"]);
            Assert.Equal(new[] { "101", "102" }, pull["ids"].Select(id => (string)id));
            var jpeg = TransferLoopback.Content(3000, 20);
            // Only picture 101 gets a thumbnail, so 102 must still have none at the end.
            phone.SendData(MessageType.Thumbnail, new ThumbnailMessage(phone.Id, "101", PullResponse.OK, jpeg).ToBytes());
            var first = page.Task.Result[0];
            // Waiting for the full length, not just the file, avoids comparing a file that is
            // still being written.
            TransferLoopback.WaitUntil(() => first.HasThumbnail() && new FileInfo(first.DefaultThumbnail).Length == jpeg.Length, "thumbnail");
            Assert.Equal(first.DefaultThumbnail, first.Thumbnail);
            // Thumbnails are stored as <thumbnail folder>/<phone ID>/<media store ID>.jpg.
            Assert.Equal(Path.Combine(ServiceLocator.Current.GetInstance<Configuration>().DefaultThumbnailPath, phone.Id, "101.jpg"), first.DefaultThumbnail);
            Assert.Equal(jpeg, File.ReadAllBytes(first.DefaultThumbnail));
            Assert.False(page.Task.Result[1].HasThumbnail());
        }

        [Fact]
        public void BrowseViewFillsItsCountedSlotsInPlace()
        {
            // As ConnectionViewModel.BrowsePhone makes it, on a thread with a synchronization context.
            var test = SynchronizationContext.Current;
            // The view takes the synchronization context current at construction, so one is set
            // around the constructor and the test's own is restored right after.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var view = new VirtualCollectionView(new PhoneItemInfoProvider(context));
            SynchronizationContext.SetSynchronizationContext(test);
            var changes = new List<NotifyCollectionChangedAction>();
            // CollectionChanged can be raised from the receiving thread, so the list is guarded by
            // a lock.
            view.CollectionChanged += (sender, e) => { lock (changes) changes.Add(e.Action); };

            Assert.Equal(0, view.Count);
            // Constructing the view sends the count request; after the count arrives it asks for a
            // page.
            phone.Expect(MessageType.BrowseCount);
            phone.Send(MessageType.BrowseCountResult, new { browsetype = BrowseType.Image, count = 2 });
            TransferLoopback.WaitUntil(() => view.Count == 2, "count");
            // Counted slots exist before their items arrive and read as null until the page fills
            // them.
            Assert.Null(view[1]);
            phone.Expect(MessageType.BrowseItems);
            phone.Send(MessageType.BrowseItemsResult, new { browsetype = BrowseType.Image, offset = 0, files = new[] { Picture("101", "IMG_101.jpg"), Picture("102", "IMG_102.jpg") } });
            TransferLoopback.WaitUntil(() => view[1] != null, "page");

            // The two slots were counted already: they are replaced, not added.
            Assert.Equal("IMG_102.jpg", view[1].ItemInfo.Name);
            lock (changes)
            {
                // The count causes one Reset; each item of the page then replaces its placeholder,
                // giving two Replace actions for two items.
                Assert.Equal(new[] { "Reset", "Replace", "Replace" }, changes.Select(action => action.ToString()));
            }
        }

        [Fact]
        public void PulledPictureLandsInThePhonesPicturesFolderUnderAFreeName()
        {
            var folder = Path.Combine(app.Config.DefaultPicturesPath, phone.Id);
            Directory.CreateDirectory(folder);
            // An existing IMG_7.jpg forces the pulled file to take a free name beside it.
            File.WriteAllText(Path.Combine(folder, "IMG_7.jpg"), "already here");
            var page = new TaskCompletionSource<List<PhoneItemInfo>>();
            context.PhoneItemsReceived += (type, path, index, items) => page.TrySetResult(items);
            context.GetPhoneItems(BrowseType.Image, 0, 1, null);
            phone.Expect(MessageType.BrowseItems);
            var content = TransferLoopback.Content(25000, 21);
            // The listed size is the real content length, the same bytes later sent for the file.
            phone.Send(MessageType.BrowseItemsResult, new { browsetype = BrowseType.Image, offset = 0, files = new[] { Picture("7", "IMG_7.jpg", content.Length) } });
            Assert.True(page.Task.Wait(TransferLoopback.Timeout));
            var item = page.Task.Result.Single().ItemInfo;

            // As ConnectionViewModel.PullPhoneItem does it.
            item.State = ItemInfoState.Pending;
            context.Pull(new[] { item }, BrowseType.Image, null);

            var pull = phone.Expect(MessageType.Pull).Json;
            // A thumbnail pull for the listed picture can come first; it is skipped so the file
            // pull is checked.
            if ((bool)pull["thumbnail"])
            {
                pull = phone.Expect(MessageType.Pull).Json;
            }
            Assert.Equal(new[] { "7" }, pull["ids"].Select(id => (string)id));
            TransferLoopback.SendData(phone, item.FileId, "", "IMG_7.jpg", content);
            Assert.Equal(item.FileId, (string)phone.Expect(MessageType.TransferComplete).Json["itemId"]);
            // The name is taken, so the copy gets " (1)" before the extension, and the existing
            // file is left as it was.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "IMG_7 (1).jpg")));
            Assert.Equal("already here", File.ReadAllText(Path.Combine(folder, "IMG_7.jpg")));
            Assert.Equal(ItemInfoState.Completed, item.State);
        }

        [Fact]
        public void ThumbnailNamedOutsideItsFolderIsNotWritten()
        {
            // Two parent steps from <thumbnail folder>/<phone ID> would leave the thumbnail
            // folder; the GUID makes the target unique.
            var mediaId = "../../escaped-" + Guid.NewGuid().ToString("N");
            // The path a plain combine of folder, phone ID and media ID would write to.
            var outside = Path.GetFullPath(Path.Combine(ServiceLocator.Current.GetInstance<Configuration>().DefaultThumbnailPath, phone.Id, mediaId + ".jpg"));
            var page = new TaskCompletionSource<List<PhoneItemInfo>>();
            context.PhoneItemsReceived += (type, path, index, items) => page.TrySetResult(items);

            context.GetPhoneItems(BrowseType.Image, 0, 2, null);
            phone.Expect(MessageType.BrowseItems);
            phone.Send(MessageType.BrowseItemsResult, new { browsetype = BrowseType.Image, offset = 0, files = new[] { Picture(mediaId, "IMG_9.jpg"), Picture("10", "IMG_10.jpg") } });
            Assert.True(page.Task.Wait(TransferLoopback.Timeout));
            phone.SendData(MessageType.Thumbnail, new ThumbnailMessage(phone.Id, mediaId, PullResponse.OK, new byte[] { 1, 2, 3 }).ToBytes());
            phone.SendData(MessageType.Thumbnail, new ThumbnailMessage(phone.Id, "10", PullResponse.OK, new byte[] { 4, 5, 6 }).ToBytes());
            // Thumbnails are handled in order: once the second is written, the first was refused.
            TransferLoopback.WaitUntil(() => page.Task.Result[1].HasThumbnail() && new FileInfo(page.Task.Result[1].DefaultThumbnail).Length == 3, "thumbnail");

            // The refused thumbnail leaves the item's path unset, and nothing is written at the
            // escaped location.
            Assert.Null(page.Task.Result[0].DefaultThumbnail);
            Assert.False(File.Exists(outside));
        }

        /// <summary>
        /// Builds a browse item with file ID "f-" plus the media store ID, under the camera folder,
        /// 1000 bytes unless a length is given.
        /// </summary>
        private static JObject Picture(string mediaStoreId, string name, long length = 1000)
        {
            return TransferLoopback.FileItemJson("f-" + mediaStoreId, "/sdcard/DCIM/Camera/" + name, length, mediaStoreId);
        }
    }
}
