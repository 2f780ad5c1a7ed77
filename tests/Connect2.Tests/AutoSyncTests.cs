/*
 * Runs an auto-sync end to end against a loopback phone. Each test stores a Photo setting for a
 * fresh phone ID, pairs the phone through TransferLoopback, starts a manual sync and, in Sync,
 * plays the phone's side of the exchange. The constructor seeds the phone's pictures folder with
 * old.jpg, so the sync has one file it must skip. The copy test then reads the history database
 * with and without its SQLite password. The move test gathers the Remove requests the PC sends
 * back. Dispose removes the setting and the trust entry, then disposes the loopback.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using CommonServiceLocator;
using Connect2.DB;
using Connect2.Foundation.Metrics;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Protocol;
using Connect2.Tests.Peers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// Auto-sync of a loopback phone's media, its history row in the encrypted SQLite file.
    /// </summary>
    public class AutoSyncTests : IDisposable
    {
        private readonly TransferLoopback app = new TransferLoopback();
        private readonly IAutoSyncCollection settings = ServiceLocator.Current.GetInstance<IAutoSyncCollection>();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own ID, folder, setting
        /// and history row.
        /// </summary>
        private readonly string phoneId = "phone-" + Guid.NewGuid().ToString("N");
        private readonly string folder;
        /// <summary>
        /// Set from the PropertyChanged handler in Sync once the context publishes its latest
        /// history record.
        /// </summary>
        private readonly ManualResetEventSlim recorded = new ManualResetEventSlim();

        public AutoSyncTests()
        {
            folder = Path.Combine(app.Config.DefaultPicturesPath, phoneId);
            Directory.CreateDirectory(folder);
            // Sixteen characters, the size old.jpg is listed with below; the text also shows
            // whether the sync overwrote the file.
            File.WriteAllText(Path.Combine(folder, "old.jpg"), "synced last time");
        }

        public void Dispose()
        {
            settings.Remove(phoneId);
            ServiceLocator.Current.GetInstance<ITrustDeviceCollection>().Remove(phoneId);
            app.Dispose();
        }

        [Fact]
        public void SyncCopiesNewMediaSkipsWhatIsThereAndWritesOneEncryptedHistoryRow()
        {
            var content = TransferLoopback.Content(15000, 30);
            using (var phone = new PhonePeer(app.Secure.CurrentQR, phoneId))
            {
                var context = Sync(phone, AutoSyncActionType.Copy, content, new List<string>());
                // The history row is written after the transfer completes, so the record is read
                // only after the property raised for it.
                Assert.True(recorded.Wait(TransferLoopback.Timeout), "history row");
                var record = context.TargetDeviceLatestAutoSyncRecord;
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "new.jpg")));
                Assert.Equal("synced last time", File.ReadAllText(Path.Combine(folder, "old.jpg")));
                // Compared as arrays so one failure shows every field; ImageFileNumber is 1
                // because only new.jpg was copied.
                Assert.Equal(new object[] { phoneId, AutoSyncKindType.Photo, AutoSyncActionType.Copy, AutoSyncResult.success, 1 },
                    new object[] { record.DeviceID, record.SyncKind, record.SyncAction, record.SyncResult, record.ImageFileNumber });
            }

            var database = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "Connect2", "AutoSyncInfo.db");
            using (var plain = new SQLiteConnection("DATA SOURCE=" + database))
            {
                plain.Open();
                // Without the password the file is not readable as a database, so even the query
                // throws: the table is stored encrypted.
                Assert.Throws<SQLiteException>(() => new SQLiteCommand("SELECT COUNT(*) FROM AutoSyncTable", plain).ExecuteScalar());
            }
            using (var keyed = new SQLiteConnection("DATA SOURCE=" + database))
            {
                // The password is derived by SecureManager from this name, the same way the app
                // derives it when it writes the table.
                keyed.SetPassword(app.Secure.GetSqlitePassPhrase("SqlliteAutoSync"));
                keyed.Open();
                var rows = new SQLiteCommand("SELECT COUNT(*) FROM AutoSyncTable WHERE DeviceID = @id", keyed);
                rows.Parameters.AddWithValue("@id", phoneId);
                // SQLite gives COUNT(*) back as a 64-bit integer, hence 1L; the row is then
                // deleted so the file holds no row for this ID.
                Assert.Equal(1L, rows.ExecuteScalar());
                var delete = new SQLiteCommand("DELETE FROM AutoSyncTable WHERE DeviceID = @id", keyed);
                delete.Parameters.AddWithValue("@id", phoneId);
                delete.ExecuteNonQuery();
            }
        }

        [Fact]
        public void MoveAsksThePhoneToRemoveWhatThePcHolds()
        {
            var removed = new List<string>();
            using (var phone = new PhonePeer(app.Secure.CurrentQR, phoneId))
            {
                Sync(phone, AutoSyncActionType.Move, TransferLoopback.Content(4000, 31), removed);
                // Next records each Remove request it meets and returns the Remove frame after
                // which two paths are held.
                Next(phone, MessageType.Remove, removed, () => removed.Count == 2);
            }
            // old.jpg is removed too, since the PC already holds it; the paths are sorted because
            // the order of the requests is not asserted.
            Assert.Equal(new[] { "/sdcard/DCIM/new.jpg", "/sdcard/DCIM/old.jpg" }, removed.OrderBy(p => p));
        }

        /// <summary>
        /// The phone, with photo sync set up, is accepted and asked to sync (on loopback the
        /// network is neither Ethernet nor Wi-Fi, so the start is CoreContext's, as
        /// Connect2Manager.StartAutoSync makes it there); it lists old.jpg (already on the PC)
        /// and new.jpg, and sends new.jpg when asked. Remove requests are kept in removed.
        /// </summary>
        private CoreContext Sync(PhonePeer phone, AutoSyncActionType action, byte[] content, List<string> removed)
        {
            // Stored before pairing; the assertion after PairPhone checks that the new context
            // then reports auto-sync as available.
            settings.AddOrUpdate(new AutoSyncProperty { ID = phoneId, Kinds = AutoSyncKindType.Photo, Action = action });
            var context = app.PairPhone(phone);
            Assert.True(context.IsAutoSyncAvailable);
            // The screen reads the history back when this property is raised, after the row is added.
            context.PropertyChanged += (o, e) =>
            {
                if (e.PropertyName == nameof(CoreContext.TargetDeviceLatestAutoSyncRecord))
                {
                    recorded.Set();
                }
            };

            // Triggers the PC's AutoSync request to the phone, which the next step waits for.
            context.StartSyncPhone(MetricManager.SyncType.ManualSync);

            // The request carries the kinds and actions of the stored setting as plain integers.
            var ask = Next(phone, MessageType.AutoSync, removed).Json;
            Assert.Equal(new[] { (int)AutoSyncKindType.Photo, (int)action }, new[] { (int)ask["kinds"], (int)ask["actions"] });
            // The phone lists both files: old.jpg with size 16, as written in the constructor, and
            // new.jpg with the real content length.
            phone.Send(MessageType.FileList, new
            {
                itemList = new[]
                {
                    TransferLoopback.FileItemJson("sync-old", "/sdcard/DCIM/old.jpg", 16, "301"),
                    TransferLoopback.FileItemJson("sync-new", "/sdcard/DCIM/new.jpg", content.Length, "302")
                },
                totalcount = 2,
                isForAutoSync = true
            });
            // The PC answers with the items it wants; old.jpg is left out because it is already in
            // the folder.
            var wanted = (JArray)Next(phone, MessageType.FileList, removed).Json["itemList"];
            Assert.Equal(new[] { "sync-new" }, wanted.Select(i => (string)i["fileId"]));
            // Sends new.jpg's bytes under its file ID; the PC then confirms the item with
            // TransferComplete.
            TransferLoopback.SendData(phone, "sync-new", "", "new.jpg", content);
            Assert.Equal("sync-new", (string)Next(phone, MessageType.TransferComplete, removed).Json["itemId"]);
            return context;
        }

        /// <summary>
        /// The next frame of the type (or, with until, the first after which until holds),
        /// keeping the paths of the Remove requests on the way.
        /// </summary>
        private static Frame Next(PhonePeer phone, MessageType type, List<string> removed, Func<bool> until = null)
        {
            // One deadline covers the whole wait, however many unwanted frames arrive before the
            // match.
            var end = DateTime.UtcNow.AddMilliseconds(TransferLoopback.Timeout);
            while (true)
            {
                // The remaining time, never less than 1 ms, so Receive is never given zero or a
                // negative timeout.
                var frame = phone.Receive(Math.Max((int)(end - DateTime.UtcNow).TotalMilliseconds, 1));
                // Remove requests are recorded from every frame read, including frames read while
                // waiting for another type.
                if (frame.PacketType == 1 && frame.Type == MessageType.Remove)
                {
                    removed.Add((string)frame.Json["path"]);
                }
                // Frames with PacketType 0 are never returned. With until, a matching frame is
                // returned only once until holds, so for Move the second Remove, which makes the
                // count 2, ends the wait.
                if (frame.PacketType != 0 && frame.Type == type && (until == null || until()))
                {
                    return frame;
                }
            }
        }
    }
}
