/*
 * Describes a single file on disk, reading its size and existence live from the file system and
 * classifying it as image, audio, video or general file by MIME type. Streams for reading or
 * writing can be attached to the item.
 */
using System.IO;
using Newtonsoft.Json;
using NLog;
using System;
using Connect2.Util;

namespace Connect2.Models.Core
{
    /// <summary>
    /// OptIn means Json.NET serializes only members explicitly marked with JsonProperty.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FileItem : ItemInfoBase
    {
        private bool needClassifiedByExtendName=true;
        [JsonConstructor]
        public FileItem() : base(null)
        {
        }

        public FileItem(FileInfo fileInfo, string id = null) : base(id)
        {
            if (fileInfo == null)
                throw new ArgumentNullException("fileInfo");
            FullName = fileInfo.FullName;
            Name = Path.GetFileName(FullName);
        }

        public bool NeedClassifiedByExtendName
        {
            get { return needClassifiedByExtendName; }
            set { needClassifiedByExtendName = value; }
        }

        public FileInfo FileInfo
        {
            get { return new FileInfo(FullName); }
        }

        public override ItemInfoType Type
        {
            get { return ItemInfoType.File; }
        }

        public override long ActualLength
        {
            // A new FileInfo is created per read, so the size is current; FileInfo.Length throws
            // if the file no longer exists.
            get { return FileInfo.Length; }
        }

        public override bool Exists
        {
            get { return File.Exists(FullName); }
        }

        public DateTime LastWriteTime { get; set; }

        /// <summary>
        /// True only when the file exists and its size equals length exactly.
        /// </summary>
        public bool IsExist(long length)
        {
            return File.Exists(FullName) && new FileInfo(FullName).Length == length;
        }

        public FileStream ReadStream { get; set; }

        public FileStream WriteStream { get; set; }

        public bool IsSyncItem { get; set; }

        public bool IsImage
        {
            get { return (MimeTypeHelper.GetMimeType(this.Name)).StartsWith("image"); }
        }

        public bool IsAudio
        {
            get { return (MimeTypeHelper.GetMimeType(this.Name)).StartsWith("audio"); }
        }

        public bool IsVideo
        {
            get { return (MimeTypeHelper.GetMimeType(this.Name)).StartsWith("video"); }
        }

        public bool IsFile
        {
            get {

                // When classification by extension is turned off, every item counts as a general
                // file; otherwise only items that are not image, audio or video do.
                return !(IsImage ||IsAudio||IsVideo) ||!needClassifiedByExtendName;
            }
        }
    }
}
