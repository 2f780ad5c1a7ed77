/*
 * Writes incoming file-data chunks for one CoreContext to disk, both for single files and for
 * directories whose child files arrive as separate streams. FileDataHandler finds the received
 * item by FileID and gets a FileStream from OpenWrite. It appends the chunk and updates byte
 * counts and percentage progress on the file and on its root. When all bytes have arrived, it
 * renames the temporary file and sends a TransferCompleteMessage. Children of a directory are
 * created on their first chunk and kept in _DictionaryChildren. ManagerItemState closes streams
 * when a file reaches a final state and pushes cancellation down from directories and sync groups.
 * An exception while handling a chunk marks the item FileIOError and reports it to the peer.
 */
using Connect2.Models.Protocol;
using Connect2.Util;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using CommonServiceLocator;
using System.Linq;
using NLog;

namespace Connect2.Models.Core
{
    /// <summary>
    /// The device fils transfer amanger.
    /// </summary>
    class ReceiveFilesManager
    {
        /// <summary>
        /// Suffix added to files while they are being written. Rename strips it once every byte has
        /// arrived, so a partial file is never left under its final name.
        /// </summary>
        public const string suffixal = ".connect2tmp";
        CoreContext context;

        /// <summary> 
        /// All the children file item.
        /// </summary>
        private Dictionary<string, FileItem> _DictionaryChildren = new Dictionary<string, FileItem>();

        /// <summary>
        /// Resolved when the manager is built. Its ID is sent with every completion and error
        /// message.
        /// </summary>
        LocalDevice LocalDevice = ServiceLocator.Current.GetInstance<LocalDevice>();

        private Configuration _Configuration = ServiceLocator.Current.GetInstance<Configuration>();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        internal ReceiveFilesManager(CoreContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Copies the other manager's children into this one, and the other manager's entry wins on
        /// a key clash. The same FileItem objects, with their open streams and byte counts, are
        /// then reachable from both managers.
        /// </summary>
        internal void MergeFromOther(ReceiveFilesManager rm)
        {
            //override
            foreach (var item in rm._DictionaryChildren)
            {
                this._DictionaryChildren[item.Key] = item.Value;
            }
        }



        /// <summary>
        /// ManagerItemState closes the stream of a cancelled file and cascades the cancellation
        /// into a directory's transferring Children. For a directory, the first transferring entry
        /// in _DictionaryChildren whose Root has the same FileId is also cancelled and closed.
        /// </summary>
        internal void Cancel(ItemInfoBase item)
        {
            item.State = ItemInfoState.Cancel;
            ManagerItemState(item);
            if (item.Type == ItemInfoType.Directory)
            {
                var fileItem = _DictionaryChildren.Values.FirstOrDefault(o => o.State == ItemInfoState.Transfering && o.Root.FileId == item.FileId);
                if (fileItem != null)
                {
                    fileItem.State = ItemInfoState.Cancel;
                    CloseWrite(fileItem);
                }
            }
        }


        internal void FileDataHandler(DataMessage message)
        {
            // Throws when no context is set, the message is null, or the message belongs to a
            // different context.
            if (this.context == null || message == null || message.ID != this.context.ContextID)
            {
                throw new ArgumentException();
            }

            // The cast sits outside the try block, so a message of another type throws here
            // instead of being reported to the peer as a transfer error.
            FileDataMessage fileMsg = (FileDataMessage)message;
            ItemInfoBase item = context.GetReceiveItems(fileMsg.FileID);
            if (item != null)
            {
                // Chunks for items in any other state, such as Cancel, Completed or an error
                // state, are dropped without updating the transfer state.
                if (item.State == ItemInfoState.Pending || item.State == ItemInfoState.Transfering)
                {
                    FileItem fileItem = null;

                    try
                    {
                        if (item.Type == ItemInfoType.File)
                        {
                            fileItem = item as FileItem;
                            if (fileItem != null)
                            {
                                // OpenWrite returns null when the file is already complete on
                                // disk; the chunk is then skipped, but the item's counters are
                                // already set to done.
                                var stream = OpenWrite(fileItem);
                                if (stream != null)
                                {
                                    stream.Write(fileMsg.Data, 0, fileMsg.BuffLength);

                                    fileItem.TransferBytes += fileMsg.BuffLength;
                                    if (fileItem.Length > 0)
                                    {
                                        // Multiplying before dividing keeps integer precision: 300
                                        // of 1200 bytes gives 30000 / 1200 = 25. The Length > 0
                                        // guard avoids dividing by zero for empty files.
                                        fileItem.Progress = (int)((fileItem.TransferBytes * 100) / fileItem.Length);
                                    }
                                    if (fileItem.Root != null)
                                    {
                                        fileItem.Root.TransferBytes += fileMsg.BuffLength;
                                        if (fileItem.Root.Length > 0)
                                        {
                                            fileItem.Root.Progress = (int)((fileItem.Root.TransferBytes * 100) / fileItem.Root.Length);
                                        }
                                    }
                                    // Completion needs exact equality of TransferBytes and Length.
                                    if (fileItem.TransferBytes == fileItem.Length)
                                    {
                                        fileItem.State = ItemInfoState.Completed;
                                        ManagerItemState(fileItem);
                                        Rename(fileItem);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Every chunk of a directory transfer sets the directory to
                            // Transfering before its child is written.
                            item.State = ItemInfoState.Transfering;
                            ManagerItemState(item);
                            // Desktop peers write under DefaultDir, and all other device types
                            // write under DefaultPhoneFilesPath.
                            var rootDir = context.TargetDevice.Type == DeviceType.Desktop ? _Configuration.DefaultDir : _Configuration.DefaultPhoneFilesPath;
                            var fullName = FileNamingHelper.RebuildChildrenFullName(rootDir, fileMsg.FileName, item.Name, fileMsg.RelativePath);
                            var dirFullName = FileNamingHelper.RebuildChildrenFullName(rootDir, item.Name, null, item.RelativePath);
                            // Both the child's path and the directory's path must resolve under
                            // the receive root. Otherwise the InvalidDataException reaches the
                            // catch block, and the directory is marked FileIOError.
                            if (!IsInsideFolder(rootDir, fullName) || !IsInsideFolder(rootDir, dirFullName))
                            {
                                throw new InvalidDataException(string.Format("Path outside receive folder: {0}", fileMsg.FileName));
                            }
                            item.FullName = dirFullName;
                            // The key joins the directory's FileId, the relative path and the file
                            // name, so every chunk of the same child finds the same FileItem.
                            var hash = item.FileId + fileMsg.RelativePath + fileMsg.FileName;

                            // The first chunk of a child creates its FileItem in Pending, which
                            // makes OpenWrite open a new stream for it.
                            if (this._DictionaryChildren.Count == 0 || !this._DictionaryChildren.ContainsKey(hash))
                            {
                                FileItem file = new FileItem(new FileInfo(fullName), hash)
                                {
                                    Root = (item as DirectoryItem),
                                    RelativePath = fileMsg.RelativePath,
                                    State = ItemInfoState.Pending,
                                    Length = fileMsg.FileLength,
                                    NeedClassifiedByExtendName = false,
                                    IsReceived = true,
                                    Remote = (item as DirectoryItem).Remote
                                };
                                this._DictionaryChildren.Add(hash, file);
                            }
                            fileItem = this._DictionaryChildren[hash];
                            var stream = OpenWrite(fileItem);
                            if (stream != null)
                            {
                                stream.Write(fileMsg.Data, 0, fileMsg.BuffLength);
                                fileItem.TransferBytes += fileMsg.BuffLength;
                                // The directory's byte count collects chunks from all of its
                                // children, so its progress is measured against the directory's
                                // total Length.
                                item.TransferBytes += fileMsg.BuffLength;
                                if (item.Length > 0)
                                {
                                    item.Progress = (int)((item.TransferBytes * 100) / item.Length);
                                }

                                if (fileItem.TransferBytes == fileItem.Length)
                                {
                                    fileItem.State = ItemInfoState.Completed;
                                    ManagerItemState(fileItem);
                                    Rename(fileItem);
                                }
                            }
                        }

                        // For a file, this is true right after its last chunk or after OpenWrite
                        // finds it already complete. For a directory, it is true once the
                        // children's bytes add up to the directory's Length.
                        if (item.TransferBytes == item.Length)
                        {
                            item.State = ItemInfoState.Completed;
                            ManagerItemState(item);
                            ItemTransferComplete(item);
                            if (item.Type == ItemInfoType.Directory)
                            {
                                item.NotifyUI();
                            }
                            context.ExcuetAutoSyncMoveAction(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure here, including a path outside the receive folder or a
                        // failed rename, marks the item FileIOError, tells the peer, and closes
                        // the child's stream.
                        Logger.Error(ex.Message);
                        ItemTransferError(item);
                        if (fileItem != null)
                            this.CloseWrite(fileItem);
                    }

                    // Runs after every accepted chunk, whether writing it succeeded or failed.
                    context.UpdateTransferState();
                    context.UpdateAutoSyncState();
                }
            }

        }

        /// <summary>
        /// Both paths are made absolute, and the root gets a trailing separator. With root C:\Recv,
        /// C:\Recv\a.txt passes, but C:\Received\a.txt and C:\Recv itself fail. An empty baseDir
        /// means the current directory, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void ItemTransferComplete(ItemInfoBase item)
        {
            // Sent over the context's socket channel with the item's FileId and this device's ID.
            var transferComplete = new TransferCompleteMessage(item.FileId, LocalDevice.ID);
            context.SocketChannel.SendCommand(transferComplete);
        }

        private void ItemTransferError(ItemInfoBase item)
        {
            // The peer is told first; then ManagerItemState closes the file's stream now that it
            // is in FileIOError.
            var transferError = new TransferErrorMessage(item.FileId, LocalDevice.ID);
            context.SocketChannel.SendCommand(transferError);
            item.State = ItemInfoState.FileIOError;
            ManagerItemState(item);
        }


        /// <summary>
        /// Returns the existing stream for a Transfering item and throws if that stream is missing.
        /// A Pending item is opened and moved to Transfering. Any other state returns null.
        /// </summary>
        private FileStream OpenWrite(FileItem item)
        {
            if (item.State == ItemInfoState.Transfering)
            {
                if (item.WriteStream == null)
                {
                    throw new NullReferenceException();
                }
                return item.WriteStream;
            }
            else if (item.State == ItemInfoState.Pending)
            {
                TransferRateHelper.StartCalculateTransferRate(item);
                Logger.Debug(string.Format("Open Write File = {0}", item.Name));
                item.State = ItemInfoState.Transfering;
                ManagerItemState(item);
                // Desktop peers, plain files and media items each build their temporary path
                // differently; the media path uses the MIME type and the media store ID.
                if (item.Remote?.Type == DeviceType.Desktop)
                {
                    item.FullName = FileNamingHelper.RebuildAbsolutePath(false, item.Name, (item.Root == null) ? string.Empty : item.Root.Name, item.RelativePath, suffixal);
                }
                else if (item.IsFile)
                {
                    item.FullName = FileNamingHelper.RebuildAbsolutePath(true, item.Name, (item.Root == null) ? string.Empty : item.Root.Name, item.RelativePath, suffixal);
                }
                else
                {
                    item.FullName = FileNamingHelper.RebuildAbsolutePathByMimeType(item.Name, item.MediaStoreId, item.Remote?.UserName, item.Remote?.ID, MimeTypeHelper.GetMimeType(item.Name), suffixal);
                }
                // The root gets only the bytes not yet counted, keeping its total consistent: with
                // Length 500 and TransferBytes 0, the root gains 500. Returning null makes the
                // caller skip the chunk.
                if (item.IsExist(item.Length))
                {
                    // A full-length leftover is the whole file: it is renamed, not appended to.
                    item.State = ItemInfoState.Completed;
                    ManagerItemState(item);
                    if (item.Root != null)
                    {
                        item.Root.TransferBytes += item.Length - item.TransferBytes;
                    }
                    item.TransferBytes = item.Length;
                    Rename(item);
                    return null;
                }
                else if (File.Exists(item.FullName) && item.TransferBytes == 0)
                {
                    FileHelper.SafeDelete(item.FullName);
                }
                if (item.WriteStream == null)
                {
                    // Opened once per item and reused for every later chunk. FileShare.Read still
                    // lets other readers open the file while it is written.
                    item.WriteStream = new FileStream(item.FullName, FileMode.Append, FileAccess.Write, FileShare.Read, 8192, FileOptions.WriteThrough | FileOptions.Asynchronous);
                }
                // Positions the stream at the bytes already received so the chunk continues from
                // there.
                item.WriteStream.Seek(item.TransferBytes, SeekOrigin.Begin);
                return item.WriteStream;
            }
            else return null;
        }

        /// <summary>
        /// Can be called more than once; a missing stream is skipped, and rate calculation is
        /// always stopped.
        /// </summary>
        private void CloseWrite(FileItem item)
        {
            if (item.WriteStream != null)
            {
                item.WriteStream.Close();
            }
            item.WriteStream = null;
            TransferRateHelper.StopCalculateTransferRate(item);
        }

        private void Rename(FileItem fileItem)
        {
            // The final path is whatever GetNewName returns for the path without the suffix.
            string realName = FileNamingHelper.GetNewName(FileNamingHelper.RemoveSpecifiedSuffixal(fileItem.FullName, suffixal));
            // File.Move throws if the move fails, and FileDataHandler's catch then reports the
            // item as an I/O error.
            File.Move(fileItem.FullName, realName);
            fileItem.FullName=realName;
        }

        /// <summary>
        /// Driver by cancel event or transfer progress.
        /// </summary>
        /// <param name="item">Item.</param>
        public void ManagerItemState(ItemInfoBase item)
        {
            //From child to root status propagation.
            if (item.Type == ItemInfoType.File)
            {
                // Completed, Cancel and either error state end the file's transfer, so its stream
                // is closed.
                FileItem fileItem = item as FileItem;
                if (fileItem.State == ItemInfoState.Completed || fileItem.State == ItemInfoState.Cancel || fileItem.State == ItemInfoState.FileIOError || fileItem.State == ItemInfoState.SocketError)
                {
                    CloseWrite(fileItem);
                }
                // A transferring child marks its root as transferring too.
                if (fileItem.State == ItemInfoState.Transfering && fileItem.Root != null)
                {
                    fileItem.Root.State = fileItem.State;
                }
            }
            else if (item.Type == ItemInfoType.Directory)
            {
                DirectoryItem dirItem = item as DirectoryItem;
                // Cancelling a directory cancels only the children still transferring, and each
                // one recurses here so its stream is closed.
                if (dirItem.Children?.Count > 0 && dirItem.State == ItemInfoState.Cancel)
                {
                    dirItem.Children.ForEach(o =>
                    {
                        if (o.State == ItemInfoState.Transfering)
                        {
                            o.State = dirItem.State;
                            ManagerItemState(o);
                        }
                    });
                }
            }
            else if (item.Type == ItemInfoType.AutoSync)
            {
                SyncItem syncItem = item as SyncItem;
                // Cancel, SocketError and Completed on a sync group are copied to every child
                // regardless of the child's state, and each child is then handled recursively.
                if (syncItem.Children?.Count > 0 && (syncItem.State == ItemInfoState.Cancel || syncItem.State == ItemInfoState.SocketError || syncItem.State == ItemInfoState.Completed ))
                {
                    syncItem.Children.ForEach(o =>
                    {
                        o.State = syncItem.State;
                        ManagerItemState(o);
                    });
                }
            }
        }

        /// <summary>
        /// Managers the root status.
        /// If it's one of the children cancel,complete issue.
        /// The main parent item must wait until all it's children files has finished.
        /// </summary>
        /// <param name="item">Item.</param>
        private void ManagerRootStatus(ItemInfoBase item)
        {
            // Copies a child's Cancel, error or Transfering state up to its root; any other state
            // leaves the root unchanged.
            if (item.Root == null)
            {
                return;
            }
            if (item.State == ItemInfoState.Cancel)
            {
                item.Root.State = ItemInfoState.Cancel;
            }
            if (item.State == ItemInfoState.FileIOError || item.State == ItemInfoState.SocketError)
            {
                item.Root.State = item.State;
            }
            if (item.State == ItemInfoState.Transfering)
            {
                item.Root.State = ItemInfoState.Transfering;
            }
        }
    }
}
