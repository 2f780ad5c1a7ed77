/*
 * Wraps a single file on either end of a transfer. The sender calls OpenRead and then Read or
 * ReadAsync; the receiver calls OpenWrite and then Write or WriteAsync. Both paths require the
 * item to start in Pending and move it to Transfering. Every chunk adds to TransferBytes, and
 * through ItemInfoBase that can switch the state to Completed. Reaching Completed, Cancel or Error
 * closes the open stream. A completed written file is then renamed from its temporary name, and
 * each state change is passed on to the root directory.
 */
using System;
using System.IO;

using Connect2.Util;

using Newtonsoft.Json;
using NLog;

namespace Connect2.Models.Core
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FileItem : ItemInfoBase
    {
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Throws for a null or empty path; a path that cannot form a FileInfo has its reserved
        /// file-name characters replaced first.
        /// </summary>
        public FileItem(string fullname, string id = null) : base(ItemInfoType.File, id)
        {
            if (String.IsNullOrEmpty(fullname))
            {
                throw new ArgumentNullException("fullname");
            }

            if (IsPathInvalid(fullname))
            {
                fullname = FixInvalidPath(fullname);
            }

            this.FullName = fullname;
            this.Name = Path.GetFileName(this.FullName);
        }

        public FileInfo FileInfo
        {
            get
            {
                return new FileInfo(this.FullName);
            }
        }

        /// <summary>
        /// Reads the size on disk each time, so it throws if the file does not exist.
        /// </summary>
        public override long ActualLength
        {
            get
            {
                return this.FileInfo.Length;
            }
        }

        public override ItemInfoState State
        {
            get
            {
                return this.state;
            }
            // The order matters: streams are closed and the file renamed before the root is told
            // of the new state.
            set
            {
                if (base.Set<ItemInfoState>("State", ref this.state, value))
                {
                    if (this.state == ItemInfoState.Completed || this.state == ItemInfoState.Cancel || this.state == ItemInfoState.Error)
                    {
                        this.ManagerItemComplete();
                    }
                  
                    this.ManagerRootStatus();
                }
            }
        }

        public DateTime LastWriteTime { get; set; }

        private ItemInfoState state;

        private FileStream readStream;

        private FileStream writeStream;

        private bool reading = false;

        private bool writing = false;
        
        /// <summary>
        /// True only when the file exists and its size equals the given length exactly.
        /// </summary>
        public bool IsExist(long length)
        {
            return File.Exists(this.FullName) && new FileInfo(this.FullName).Length == length;
        }

        /// <summary>
        /// Repeated calls, or calls in any state other than Pending, do nothing. A pending root is
        /// moved to Transfering together with its first file.
        /// </summary>
        public void OpenRead()
        {
            if (this.reading)
                return;

            if (this.State != ItemInfoState.Pending)
            {
                return;
            }

            Logger.Debug(String.Format("Open Read File = {0}", this.Name));

            this.State = ItemInfoState.Transfering;
            
            if (this.Root != null && this.Root.State == ItemInfoState.Pending)
            {
                this.Root.State = ItemInfoState.Transfering;
            }

            this.readStream = new FileStream(this.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);

            this.reading = true;
        }

        /// <summary>
        /// Repeated calls, or calls in any state other than Pending, do nothing. The name, root
        /// name and relative path come from the remote side and are checked before any path is
        /// built from them; a rejected item goes to Error without touching the disk.
        /// </summary>
        public void OpenWrite()
        {
            if (this.writing)
                return;

            if (this.State != ItemInfoState.Pending)
            {
                return;
            }

            Logger.Debug(String.Format("Open Write File = {0}", this.Name));

            if (!IsContainedRelativePath(this.Name, this.Root == null ? String.Empty : this.Root.Name, this.RelativePath))
            {
                Logger.Warn(String.Format("Rejected write path for File = {0}", this.Name));
                this.State = ItemInfoState.Error;
                return;
            }

            this.State = ItemInfoState.Transfering;

            // The rebuilt path carries the temporary suffix; Rename strips it once the write
            // completes.
            this.FullName = FileNamingHelper.RebuildAbsolutePath(Name, this.Root == null ? String.Empty : this.Root.Name, this.RelativePath, suffixal);

            // A file of the expected length marks the item Completed and is not opened again. Any
            // other existing file at the path makes GetNewName pick a fresh name.
            if (this.IsExist(this.Length))
            {
                this.State = ItemInfoState.Completed;
                return;
            }
            else if (File.Exists(this.FullName))
            {
                this.FullName = FileNamingHelper.GetNewName(this.FullName);
            }
           
            // CreateNew fails if the file already exists, which the renaming step above is there
            // to avoid.
            this.writeStream = new FileStream(this.FullName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 8192, FileOptions.WriteThrough | FileOptions.Asynchronous);

            this.writing = true;
        }

        /// <summary>
        /// Returns null and closes the stream when the item is not Transfering; throws if OpenRead
        /// never succeeded. The offset is captured before BeginRead because the stream position
        /// advances as the read runs. In the callback the caller sees the data before TransferBytes
        /// is updated, and a read of 0 bytes is still reported.
        /// </summary>
        public IAsyncResult ReadAsync(byte[] buffer, Action<byte[], int, long> readCompletedCallback)
        {
            if (this.State != ItemInfoState.Transfering)
            {
                this.CloseRead();

                return null;
            }

            if (!this.reading)
            {
                throw new Exception();
            }
                                    
            long curOffset = this.readStream.Position;

            var rs = this.readStream.BeginRead(buffer, 0, buffer.Length, delegate(IAsyncResult state)
            {
                int read;
                read = this.readStream.EndRead(state);
                readCompletedCallback(buffer, read, curOffset);
                TransferBytes += read;

                if (this.State == ItemInfoState.Completed)
                {
                    this.CloseRead();
                }
            }, null);

            return rs;
        }

        /// <summary>
        /// Reports the chunk's start offset through offset and returns false at end of file (0
        /// bytes read) or when the item is no longer Transfering.
        /// </summary>
        public bool Read(byte[] buffer, out int read, out long offset)
        {
            if (this.State != ItemInfoState.Transfering)
            {
                this.CloseRead();

                read = 0;
                offset = 0;

                return false;
            }

            if (this.reading == false)
            {
                throw new Exception();
            }
             
            offset = this.readStream.Position;

            read = this.readStream.Read(buffer, 0, buffer.Length);

            if (this.State == ItemInfoState.Completed)
            {
                this.CloseRead();
            }

            return read > 0;
        }

        /// <summary>
        /// Seeks to fileOffset so chunks may arrive in any order. TransferBytes grows by the whole
        /// buffer length, so each buffer must hold exactly the chunk's bytes. The callback receives
        /// the state as it stands before this chunk is counted.
        /// </summary>
        public IAsyncResult WriteAsync(byte[] buffer, long fileOffset, Action<ItemInfoState> writeCompletedCallback)
        {
            if (this.State != ItemInfoState.Transfering)
            {
                this.CloseWrite();

                return null;
            }

            if (this.writing == false)
            {
                throw new Exception();
            }

            writeStream.Seek(fileOffset, SeekOrigin.Begin);

            var rs = writeStream.BeginWrite(buffer, 0, buffer.Length, delegate(IAsyncResult state)
            {
                writeStream.EndWrite(state);
                writeCompletedCallback(this.State);
                TransferBytes += buffer.Length;

                if (this.State == ItemInfoState.Completed)
                {
                    this.CloseWrite();
                }
            }, null);

            return rs;
        }

        /// <summary>
        /// The synchronous twin of WriteAsync: seek, write the whole buffer, count it, and close
        /// once the count marks the item Completed.
        /// </summary>
        public void Write(byte[] buffer, long offset)
        {
            if (this.State != ItemInfoState.Transfering)
            {
                this.CloseWrite();

                return;
            }

            if (this.writing == false)
            {
                throw new Exception();
            }

            this.writeStream.Seek(offset, SeekOrigin.Begin);

            this.writeStream.Write(buffer, 0, buffer.Length);

            TransferBytes += buffer.Length;

            if (this.State == ItemInfoState.Completed)
            {
                this.CloseWrite();
            }
        }

        /// <summary>
        /// Closes only when the read flag is set and leaves the flag untouched; ManagerItemComplete
        /// clears it.
        /// </summary>
        public void CloseRead()
        {
            if (this.reading)
            {
                this.readStream?.Close();
            }            
        }

        public void CloseWrite()
        {
            if (this.writing)
            {
                this.writeStream?.Close();
            }
        }

        /// <summary>
        /// Returns false if any non-empty part is rooted or makes Path throw ArgumentException, or
        /// if any segment made only of dots and spaces contains "..". For example, "a/../b" and "
        /// .. " are refused, while "a..b" passes because trimming leaves letters.
        /// </summary>
        private static bool IsContainedRelativePath(params string[] parts)
        {
            foreach (var part in parts)
            {
                if (String.IsNullOrEmpty(part))
                    continue;

                try
                {
                    if (Path.IsPathRooted(part))
                        return false;
                }
                catch (ArgumentException)
                {
                    return false;
                }

                foreach (var segment in part.Split('\\', '/'))
                {
                    if (segment.Contains("..") && segment.Trim(' ', '.').Length == 0)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Strips the temporary suffix and asks GetNewName for a free name. The file is moved only
        /// when that name differs case-insensitively from the current one. Any failure is swallowed
        /// and the file keeps its current name. When no move happens, a root-less item still
        /// re-announces FullName.
        /// </summary>
        private void Rename()
        {
            if (File.Exists(this.FullName))
            {
                string newFullName = FileNamingHelper.GetNewName(FileNamingHelper.RemoveSpecifiedSuffixal(this.FullName, suffixal));

                try
                {
                    if (string.Compare(this.FullName, newFullName, true) != 0)
                    {
                        File.Move(this.FullName, newFullName);
                        this.FullName = newFullName;
                    }
                    else
                    {
                        if (this.Root == null)
                        {
                            this.RaisePropertyChanged("FullName");
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs on every terminal state. Both flags are cleared so Close calls and reopen guards
        /// see the streams as closed. Only a completed write is renamed, so a cancelled or failed
        /// write keeps its temporary name.
        /// </summary>
        private void ManagerItemComplete()
        {
            if (this.reading)
            {
                Logger.Debug(String.Format("Close Read File = {0}", this.Name));
                this.CloseRead();
                this.reading = false;
            }

            if (this.writing)
            {
                Logger.Debug(String.Format("Close Write File = {0}", this.Name));
                this.CloseWrite();
                this.writing = false;

                if (this.State == ItemInfoState.Completed)
                {
                    this.Rename();
                }
            }
        }
    }
}
