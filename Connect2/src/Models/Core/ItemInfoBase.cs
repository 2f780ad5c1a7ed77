/*
 * Abstract base for a transferable item: it holds identity, paths, sizes, device links and
 * transfer progress, and only members marked JsonProperty are serialized. FullName, State,
 * TransferRate and Progress raise change notifications through MvvmLight's Set helper, while the
 * other properties are plain. Equality, hashing and both operators compare only FileId, which the
 * constructor fills with a new GUID when no id is passed.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using System;

namespace Connect2.Models.Core {
    /// <summary>
    /// Under OptIn, unmarked members such as IsReceived, Name, RemoteFullName, State and Progress
    /// are left out of JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class ItemInfoBase : ObservableObject, IEquatable<ItemInfoBase> {
        [JsonProperty(PropertyName = "type")]
        public abstract ItemInfoType Type { get; }
        public bool IsReceived { get; set; }
        [JsonProperty(PropertyName = "fileId")]
        public string FileId { get; set; }
        public string Name { get; set; }
        [JsonProperty(PropertyName = "fullName")]
        public string FullName {
            get {
                return _fullname;
            }
            set {
                Set(() => FullName, ref _fullname, value);
            }
        }

        private string _fullname;
        public string RemoteFullName { get; set; }
        [JsonProperty(PropertyName = "length")]
        public long Length { get; set; }
        public abstract long ActualLength { get; }
        [JsonProperty(PropertyName = "relativePath")]
        public string RelativePath { get; set; }
        public abstract bool Exists { get; }
        [JsonProperty(PropertyName = "mediastoreid")]
        public string MediaStoreId { get; set; }
        ItemInfoState state;
        public ItemInfoState State {
            get {
                return state;
            }
            set {
                Set(() => State, ref state, value);
            }
        }
        public DirectoryItem Parent { get; set; }
        public ItemInfoBase Root { get; set; }
        public Device Local { get; internal set; }
        public Device Remote { get; internal set; }
        public DateTime SessionTime { get; set; }
        long transferRate;
        public long TransferRate {
            get {
                return transferRate;
            }
            set {
                Set(() => TransferRate, ref transferRate, value);
            }
        }
        [JsonProperty(PropertyName = "transferredInBytes")]
        public long TransferBytes { get; set; }
        public long? PreTransferBytes { get; set; }
        int progress;
        public int Progress {
            get {
                return progress;
            }
            set {
                Set(() => Progress, ref progress, value);
            }
        }
        /// <summary>
        /// The object casts keep these checks on reference identity instead of recursing into this
        /// operator, so two nulls compare equal.
        /// </summary>
        public static bool operator ==(ItemInfoBase a, ItemInfoBase b) {
            if ((object)a == (object)b) {
                return true;
            }

            if ((object)a == null || (object)b == null) {
                return false;
            }

            return a.Equals(b);
        }
        public static bool operator !=(ItemInfoBase a, ItemInfoBase b) {
            return !(a == b);
        }
        public override bool Equals(object obj) {
            var other = obj as ItemInfoBase;
            return Equals(other);
        }

        /// <summary>
        /// Items with the same FileId are equal even if every other field differs, and two items
        /// whose FileId is null are equal too.
        /// </summary>
        public bool Equals(ItemInfoBase other) {
            if ((object)other == null) {
                return false;
            }

            if ((object)this == (object)other) {
                return true;
            }

            return string.Equals(this.FileId, other.FileId);
        }

        public override int GetHashCode() {
            // A null FileId hashes to 0, matching the null-equals-null rule in Equals.
            return FileId?.GetHashCode() ?? 0;
        }

        protected ItemInfoBase(string id = null) {
            // The "N" format yields 32 hex digits with no hyphens.
            FileId = id ?? Guid.NewGuid().ToString("N");
        }

        public override string ToString() {
            return $"{Type}: {FullName}";
        }

        /// <summary>
        /// This raises a FullName change without setting a new value, so bound views re-read it.
        /// </summary>
        public void NotifyUI() {
            RaisePropertyChanged(nameof(FullName));
        }
    }
}
