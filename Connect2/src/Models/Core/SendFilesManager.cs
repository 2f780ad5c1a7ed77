/*
 * Sends a context's queued files and folders to the peer on a background worker. The worker loop
 * takes the first Pending entry of the context's SendFileList and sends it, either as a single
 * file in chunks of FileDataMessage or as a folder walked recursively. When nothing is pending or
 * the channel is unavailable, the loop sleeps until Send signals it. Item states drive the flow:
 * ManagerItemState closes readers for finished files, cascades cancellation to folder children and
 * lifts completion or errors to the root item. TransferRateHelper samples bytes sent per second
 * for the files currently in transfer.
 */
using Connect2.Models.Protocol;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace Connect2.Models.Core
{
    internal class SendFilesManager
    {
        /// <summary>
        /// Raised with the pending item when sending it throws; the worker loop then moves on to
        /// the next item.
        /// </summary>
        internal event Action<ItemInfoBase> ItemTransferErrorHappenned;
        private readonly BackgroundWorker worker;
        private readonly CoreContext context;
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne in the worker loop and then closes again.
        /// </summary>
        private readonly AutoResetEvent sendSignal = new AutoResetEvent(false);
        private readonly LocalDevice localDevice = ServiceLocator.Current.GetInstance<LocalDevice>();

        internal SendFilesManager(CoreContext context)
        {
            this.context = context;
            this.worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            this.worker.DoWork += (sender, args) => SendingFilesProc();
            // The worker starts in the constructor, so every new instance begins polling the
            // context's send list at once.
            this.worker.RunWorkerAsync();
        }

        #region Public

        internal void Send()
        {
            this.sendSignal.Set();
        }

        internal void StopSendFiles()
        {
            // This only flags cancellation; the loop sees it after its next wake-up from Send, and
            // clearing the list keeps it from picking up further items.
            this.worker.CancelAsync();
            this.context.SendFileList.Clear();
        }

        internal void Cancel(ItemInfoBase item)
        {
            if (item.Type == ItemInfoType.File)
            {
                // Closing and nulling the stream here makes any later OpenRead for this file open
                // a fresh stream rather than reuse a closed one.
                var fileItem = item as FileItem;
                if (fileItem.ReadStream != null)
                {
                    fileItem.ReadStream.Close();
                }
                fileItem.ReadStream = null;
            }

            ManagerItemState(item);
        }

        internal void ManagerItemState(ItemInfoBase item)
        {
            if (item.Type == ItemInfoType.File)
            {
                var fileItem = item as FileItem;
                // Any terminal state (Completed, Cancel, FileIOError, SocketError) releases the
                // file's stream and stops its rate sampling.
                if (fileItem.State == ItemInfoState.Completed
                    || fileItem.State == ItemInfoState.Cancel
                    || fileItem.State == ItemInfoState.FileIOError
                    || fileItem.State == ItemInfoState.SocketError)
                {
                    CloseReader(fileItem);
                }
            }
            else if (item.Type == ItemInfoType.Directory)
            {
                var dir = item as DirectoryItem;
                // Cancelling a directory pushes Cancel down to each child that is still
                // Transfering and recurses, so nested folders and their files stop too.
                if (dir.Children?.Count > 0 && dir.State == ItemInfoState.Cancel)
                {
                    dir.Children.ForEach(o =>
                    {
                        if (o.State == ItemInfoState.Transfering)
                        {
                            o.State = dir.State;
                            ManagerItemState(o);
                        }
                    });
                }
            }

            ManagerRootStatus(item);
        }

        #endregion

        #region Private

        private void SendingFilesProc()
        {
            if (this.worker.CancellationPending)
                return;

            while (true)
            {
                // Each pass takes the first Pending entry in list order; with none pending, the
                // context recomputes its overall transfer state and the loop waits for a signal.
                var item = context.SendFileList?.FirstOrDefault(o => o.State == ItemInfoState.Pending);
                if (item == null)
                {
                    context.UpdateTransferState();
                }
                else
                {
                    try
                    {
                        if (item.Type == ItemInfoType.File)
                            SendingSingleFile(item as FileItem);
                        else if (item.Type == ItemInfoType.Directory)
                            SendingSingleFolder(item as DirectoryItem);
                    }
                    catch (Exception)
                    {
                        ItemTransferErrorHappenned?.Invoke(item);
                    }

                    // While the channel stays available, the loop goes straight back for the next
                    // pending item without waiting; otherwise it sleeps until Send is called.
                    if (context.SocketChannel.IsAvailable)
                        continue;
                }

                this.sendSignal.WaitOne();

                //if context is in dispose status,
                //then clear "context.SendFileList" before check worker.CancellationPending
                if (this.worker.CancellationPending)
                    break;
            }
        }

        private void SendingSingleFile(FileItem item, bool belongFolder = false)
        {
            // Both the connection state and the channel are checked before opening the file, and
            // again after each chunk, so a drop mid-file stops sending.
            if (context.State != ContextState.Connected) return;

            if (!context.SocketChannel.IsAvailable)
            {
                item.State = ItemInfoState.SocketError;
                ManagerItemState(item);
                return;
            }

            // For a Pending file OpenRead marks it Transfering and seeks to TransferBytes, which
            // resumes a partial send; for other non-transferring states it returns null, and the
            // loop below never reads because it requires Transfering.
            var reader = OpenRead(item, item.TransferBytes);

            if (item.Length == 0)
            {
                if (item.State == ItemInfoState.Transfering)
                {
                    // A zero-length file still sends one FileDataMessage with offset 0 and
                    // BuffLength 0, so the peer learns of it and can create the file.
                    var msg = new FileDataMessage(this.localDevice.ID, item.FileId, item.RelativePath, item.Name);
                    var data = new byte[msg.DataLength];
                    msg.Offset = 0;
                    msg.Data = data;
                    msg.BuffLength = 0;
                    msg.FileLength = 0;
                    context.SocketChannel.SendData(msg);
                }
                return;
            }

            // Resuming starts from bytes already sent: for Length 10,000 and TransferBytes 4,000
            // the stream is at 4,000 and the loop runs until 10,000 bytes are counted or a read
            // returns nothing.
            long sentTotalLength = item.TransferBytes;
            while (sentTotalLength < item.Length
                && item.State == ItemInfoState.Transfering) //not stop or canceled...
            {
                //if item is canceled or others
                //then cancel the including folder item
                if (belongFolder && item.Root.State != ItemInfoState.Transfering)
                {
                    // A file inside a folder takes on the root's state once the root stops
                    // transferring, for example Cancel or SocketError, and then closes its stream.
                    item.State = item.Root.State;
                    ManagerItemState(item);

                    if (item.ReadStream != null)
                    {
                        item.ReadStream.Close();
                        item.ReadStream = null;
                    }
                    break;
                }

                var msg = new FileDataMessage(this.localDevice.ID, item.FileId, item.RelativePath, item.Name);
                var data = new byte[msg.DataLength];

                int bytesRead;
                long offset;
                // Read reports false at end of file or when the file is no longer Transfering, and
                // either case ends the loop.
                if (!Read(item, reader, data, out bytesRead, out offset))
                    break;
                msg.Offset = offset;
                msg.Data = data;
                msg.BuffLength = bytesRead;
                msg.FileLength = item.Length;

                context.SocketChannel.SendData(msg);
                sentTotalLength += bytesRead;

                if (context.State != ContextState.Connected)
                    break;

                if (!context.SocketChannel.IsAvailable)
                {
                    item.State = ItemInfoState.SocketError;
                    ManagerItemState(item);
                    return;
                }
            }
        }

        private void SendingSingleFolder(DirectoryItem directory)
        {
            if (context.State != ContextState.Connected) return;

            if (!context.SocketChannel.IsAvailable)
            {
                directory.State = ItemInfoState.SocketError;
                ManagerItemState(directory);
                return;
            }

            // Only a top-level folder (Root is null) turns itself to Transfering; nested folders
            // are skipped unless the root is already Transfering.
            var isRootFolder = directory.Root == null;
            if (isRootFolder)
            {
                directory.State = ItemInfoState.Transfering;
                ManagerItemState(directory);
            }
            else if (directory.Root.State != ItemInfoState.Transfering)
            {
                return;
            }

            var children = directory.Children;
            if (children.Count <= 0)
            {
                //为避免当目录为空时，出现进度超过100%的情况
                directory.TransferBytes = directory.TransferBytes;

                // An empty folder is sent as a single FolderDataMessage command, with the flag
                // telling the peer whether it is the root.
                var msg = new FolderDataMessage(this.localDevice.ID, directory.FileId, directory.Name, directory.RelativePath, isRootFolder);
                context.SocketChannel.SendCommand(msg);

                return;
            }

            // The folder's TransferBytes is spread over its files in order to resume: with files
            // of 3,000, 5,000 and 2,000 bytes and 4,000 sent, the first is marked Completed, the
            // second resumes at 1,000 and the third is sent whole.
            long sentTotalLength = directory.TransferBytes;
            foreach (var item in children)
            {
                // Each child is reset to Pending so that OpenRead treats it as a new start and
                // sets it to Transfering.
                item.State = ItemInfoState.Pending;
                ManagerItemState(item);

                switch (item.Type)
                {
                    case ItemInfoType.File:
                        // Subdirectories do not reduce sentTotalLength; only files use up the
                        // resumed byte count.
                        if (sentTotalLength > 0)
                        {
                            if (item.Length <= sentTotalLength)
                            {
                                // Sent whole before the break: it is not sent again.
                                sentTotalLength -= item.Length;
                                item.State = ItemInfoState.Completed;
                                ManagerItemState(item);
                            }
                            else
                            {
                                item.TransferBytes = sentTotalLength;
                                SendingSingleFile(item as FileItem, true);
                                sentTotalLength = 0;
                            }
                        }
                        else
                        {
                            SendingSingleFile(item as FileItem, true);
                        }
                        break;
                    case ItemInfoType.Directory:
                        SendingSingleFolder(item as DirectoryItem);
                        break;
                }
                // Only the root hears of completion, so each file closes its stream once sent.
                if (item.Type == ItemInfoType.File)
                {
                    CloseReader(item as FileItem);
                }

                if (context.State != ContextState.Connected)
                    break;

                if (!context.SocketChannel.IsAvailable)
                {
                    item.State = ItemInfoState.SocketError;
                    ManagerItemState(item);
                    return;
                }
            }
        }

        private FileStream OpenRead(FileItem item, long offset)
        {
            // A file already Transfering reuses its open stream, as when a send resumes after the
            // worker waited; a missing stream in that state throws.
            if (item.State == ItemInfoState.Transfering)
            {
                if (item.ReadStream == null)
                    throw new NullReferenceException();

                return item.ReadStream;
            }

            if (item.State != ItemInfoState.Transfering)
            {
                if (item.State != ItemInfoState.Pending)
                    return null;

                //开始发送单个文件时
                TransferRateHelper.StartCalculateTransferRate(item);

                item.State = ItemInfoState.Transfering;
                ManagerItemState(item);
                // The first file to start also moves a Pending root to Transfering.
                if (item.Root != null && item.Root.State == ItemInfoState.Pending)
                {
                    item.Root.State = ItemInfoState.Transfering;
                    ManagerItemState(item);
                }
            }

            // FileShare.Read lets other readers open the file while it is sent, and the seek puts
            // reading at the resume offset.
            item.ReadStream = new FileStream(item.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
            //读流的断点续传
            item.ReadStream.Seek(offset, SeekOrigin.Begin);
            return item.ReadStream;
        }

        private bool Read(FileItem file, FileStream stream, byte[] buffer, out int read, out long offset)
        {
            // Reading stops once the file is paused or cancelled, and its stream is closed at that
            // point.
            if (file.State != ItemInfoState.Transfering) //not started or paused
            {
                stream.Close();
                read = 0;
                offset = 0;
                return false;
            }

            // The position is taken before the read, so each message carries the file offset at
            // which its chunk begins.
            offset = stream.Position;

            read = stream.Read(buffer, 0, buffer.Length);

            //file end
            return read > 0;
        }

        private void CloseReader(FileItem item)
        {
            if (item.ReadStream != null)
            {
                item.ReadStream.Close();
            }
            item.ReadStream = null;

            //单个文件传输完成
            TransferRateHelper.StopCalculateTransferRate(item);
        }

        private void ManagerRootStatus(ItemInfoBase item)
        {
            // Roots are not checked against their own parent, so status changes lift only one
            // level, from an item to its Root.
            if (item.Root == null) //自己已经是顶级Item，则不处理
                return;

            if (item.State == ItemInfoState.Completed)
            {
                //如果根项目中的所有子项都完成了，则将根项目的状态也改为完成
                if ((item.Root.Type == ItemInfoType.Directory ? (item.Root as DirectoryItem).Children : (item.Root as SyncItem).Children).All(c => c.State == ItemInfoState.Completed))
                {
                    item.Root.State = ItemInfoState.Completed;
                }
            }
            if (item.State == ItemInfoState.FileIOError || item.State == ItemInfoState.SocketError)
            {
                // A file or socket error on any child is copied onto the root, and a file inside a
                // folder sees that state on its next chunk and stops.
                item.Root.State = item.State;
            }
        }

        #endregion
    }

    /// <summary>
    /// TransferRateHelper类
    /// 用于计算传输速率（主要用于传输开始和停止的信号处理）
    /// </summary>
    internal static class TransferRateHelper
    {
        /// <summary>
        /// One shared timer serves all tracked items; its Elapsed handler runs on a thread-pool
        /// thread.
        /// </summary>
        private static System.Timers.Timer timer;

        private static List<ItemInfoBase> items;

        private const double TransferRateTimerInterval = 1000;

        static TransferRateHelper()
        {
            items = new List<ItemInfoBase>();
            timer = new System.Timers.Timer(TransferRateTimerInterval);
            timer.Elapsed += new System.Timers.ElapsedEventHandler((s, e) => CalculateTransferRate());
        }

        /// <summary>
        /// Resets the rate and sets the baseline to the current byte count, so the first tick
        /// measures only bytes sent after the start.
        /// </summary>
        public static void StartCalculateTransferRate(ItemInfoBase item)
        {
            items.Add(item);
            item.TransferRate = 0;
            item.PreTransferBytes = item.TransferBytes;

            if (!timer.Enabled)
            {
                timer.Start();
            }
        }

        public static void StopCalculateTransferRate(ItemInfoBase item)
        {

            // List.Remove drops one occurrence, and the timer stops only when the list is empty.
            items.Remove(item);

            if (items.Count == 0 && timer.Enabled)
            {
                timer.Stop();
            }
        }

        private static void CalculateTransferRate()
        {
            items.ForEach(item =>
            {
                if (item.State == ItemInfoState.Transfering)
                {
                    // Each tick is one second, so the rate is bytes per second: a TransferBytes of
                    // 250,000 against a previous 150,000 gives 100,000.
                    item.TransferRate = item.TransferBytes - item.PreTransferBytes.Value;
                }
                else
                {
                    item.TransferRate = 0;
                }

                // The baseline advances every tick, whether or not the item is transferring.
                item.PreTransferBytes = item.TransferBytes;
            });
        }
    }
}
