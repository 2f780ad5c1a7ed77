/*
 * Shared base for transferable files and folders: identity, JSON-serialised metadata, progress
 * accounting and propagation of state to a root directory. Equality and hashing depend only on
 * FileId. TransferBytes is the heart of the progress logic. A nested item forwards each change to
 * its Root, and a root converts its own count into Progress. When the count equals Length, a
 * received item becomes Completed, while a sent item stops at 99. ManagerRootStatus, called by
 * subclasses after a state change, maps a child's new state onto the root.
 */
using System;
using System.IO;
using System.Linq;

using Connect2.Util;

using GalaSoft.MvvmLight;

using Newtonsoft.Json;

using NLog;

namespace Connect2.Models.Core
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ItemInfoBase : ObservableObject, IEquatable<ItemInfoBase>
    {
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Suffix given to files while they are being written; FileItem removes it on completion.
        /// </summary>
        public const string suffixal = ".tmp";

        private string _fullname;

        private long _TransferBytes;

        private int _Progress;

        public bool IsReceived { get; set; }

        /// <summary>
        /// Per-instance lock guarding _TransferBytes and the progress computed from it.
        /// </summary>
        object l = new object();

        public ItemInfoBase()
        {
        }

        /// <summary>
        /// Without an id a new GUID is generated in the 32-digit "N" format; a null id is replaced
        /// the same way.
        /// </summary>
        protected ItemInfoBase(ItemInfoType type, string id = null)
        {
            this.FileId = id ?? Guid.NewGuid().ToString("N");

            this.Type = type;
        }

        [JsonProperty(PropertyName = "fileId")]
        public string FileId { get; set; }

        public string Name { get; set; }

        [JsonProperty(PropertyName = "fullName")]
        public string FullName
        {
            get
            {
                return this._fullname;
            }
            set
            {
                base.Set<string>("FullName", ref this._fullname, value);
            }
        }

        public string RemoteFullName { get; set; }

        [JsonProperty(PropertyName = "type")]
        public ItemInfoType Type { get; set; }

        [JsonProperty(PropertyName = "length")]
        public long Length { get; set; }

        [JsonProperty(PropertyName = "relativePath")]
        public string RelativePath { get; set; }

        [JsonProperty(PropertyName = "mediastoreid")]
        public string MediaStoreId { get; set; }

        public virtual long ActualLength { get; }

        public virtual ItemInfoState State { get; set; }

        public DirectoryItem Parent { get; set; }

        public DirectoryItem Root { get; set; }

        public Device Local { get; internal set; }

        public Device Remote { get; internal set; }

        public DateTime SessionTime { get; set; }

        public long TransferBytes
        {
            get
            {
                lock (l)
                {
                    return _TransferBytes;
                }
            }

            // For a root-level item with Length 1000 moving from 50 to 59 bytes, both values give
            // 5 percent, so Progress stays put; reaching 60 gives 6 and is published. Progress
            // therefore only changes by whole points and never moves backwards here. A nested item
            // adds only the difference to its root, which then runs this same logic under the
            // root's own lock.
            set
            {
                lock (l) // 防止并发的时候计算出不同的进度值.
                {
                    if (Root == null)
                    {
                        if (this.Length > 0)
                        {
                            int curProgress = (int)((_TransferBytes * 100) / Length);

                            int figure = (int)((value * 100) / Length);

                            if (figure - curProgress >= 1)
                            {
                                this.Progress = figure;
                            }
                        }
                    }
                   else
                    {
                        long addtion = value - this._TransferBytes;
                        this.Root.TransferBytes += addtion;
                    } 
                    
                    this._TransferBytes = value;
                   

                    // Exact equality is required, so a count that jumps past Length does not
                    // finish the item. A Length of 0 finishes as soon as the count is set to 0.
                    if (this._TransferBytes == Length)
                    {
                        if (IsReceived)
                        {
                            this.Progress = 100;
                            this.State = ItemInfoState.Completed;
                        }
                        else
                        {
                            this.Progress = 99;
                        }                      
                    }
                }
            }
        }

        public int Progress
        {
            get
            {
                return _Progress;
            }
            set
            {
                base.Set<int>("Progress", ref _Progress, value);
            }
        }

        /// <summary>
        /// Any type other than File is checked as a directory.
        /// </summary>
        public bool Exists
        {
            get
            {
                if (this.Type != ItemInfoType.File)
                {
                    return Directory.Exists(this.FullName);
                }
                else
                {
                    return File.Exists(this.FullName);
                }
            }
        }

        /// <summary>
        /// Constructing FileInfo or DirectoryInfo never yields null, so the result is false unless
        /// the constructor throws one of the three caught exceptions, in which case it is true.
        /// </summary>
        protected bool IsPathInvalid(string path)
        {
            try
            {
                if (this.Type == ItemInfoType.Directory)
                {
                    return new DirectoryInfo(path) == null;
                }
                else
                {
                    return new FileInfo(path) == null;
                }
            }
            catch (ArgumentException)
            {        
            }
            catch (PathTooLongException)
            {
            }
            catch (NotSupportedException)
            {
            }

            return true;
        }

        /// <summary>
        /// Null-safe: two nulls are equal, one null is not, and otherwise FileId decides.
        /// </summary>
        public static bool operator ==(ItemInfoBase a, ItemInfoBase b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a.Equals(b);
        }
      
        public static bool operator !=(ItemInfoBase a, ItemInfoBase b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ItemInfoBase);
        }

        public bool Equals(ItemInfoBase other)
        {
            if ((object)other == null)
                return false;

            if (Object.ReferenceEquals(this, other))
                return true;

            return string.Equals(this.FileId, other.FileId);
        }

        /// <summary>
        /// Uses FileId only, matching Equals, with 0 for a missing id.
        /// </summary>
        public override int GetHashCode()
        {
            return this.FileId == null ? 0 : this.FileId.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", this.Type, this.FullName);
        }

        /// <summary>
        /// Only the file-name part is changed. For example, "C:\\in\\a:b?.txt" becomes
        /// "C:\\in\\a_b_.txt", and the directory part is kept as it is.
        /// </summary>
        protected string FixInvalidPath(string path)
        {
            var file = Path.GetFileName(path).Replace(":", "_").Replace("*", "_").Replace("?", "_").Replace("\"", "_").Replace("<", "_").Replace(">", "_").Replace("|", "_");
            return Path.Combine(Path.GetDirectoryName(path), file);
        }

        /// <summary>
        /// Does nothing for items without a root. Reading Root.Children may load that directory
        /// from disk. Cancel and Error pass straight to the root, while Completed passes only once
        /// every direct child of the root is Completed and only on the sending side (IsReceived
        /// false). Received items in Transfering mark the root Transfering.
        /// </summary>
        protected void ManagerRootStatus()
        {
            if (this.Root == null)
            {
                return;
            }

            if (this.State == ItemInfoState.Completed && !this.IsReceived)
            {
                if (this.Root.Children.All(c => c.State == ItemInfoState.Completed))
                {
                    this.Root.State = ItemInfoState.Completed;
                }
            }

            if (this.State == ItemInfoState.Cancel)
            {
                this.Root.State = ItemInfoState.Cancel;
            }

            if (this.State == ItemInfoState.Error)
            {
                this.Root.State = ItemInfoState.Error;
            }

            if (this.IsReceived && this.State == ItemInfoState.Transfering)
            {
                this.Root.State = ItemInfoState.Transfering;
            }
        }
    }
}
