/*
 * Represents a folder as a lazily built, flat list of the items beneath it. The first read of
 * Children walks the folder tree once, keeping each visible file and each empty subfolder as an
 * entry whose RelativePath locates it under the root, and caches that list. ActualLength,
 * FileCount and GetChildByID all work from this cached list, so the tree is read from disk once
 * per instance unless Children is reassigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Connect2.Util;
using Newtonsoft.Json;
using NLog;

namespace Connect2.Models.Core
{
    public class DirectoryItem : ItemInfoBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private List<ItemInfoBase> children;

        /// <summary>
        /// Parameterless constructor for Json.NET; no path is set.
        /// </summary>
        [JsonConstructor]
        public DirectoryItem() : base(null)
        {
        }

        public DirectoryItem(string fullname) : this(new DirectoryInfo(fullname),true)
        {
        }

		/// <param name="directoryInfo">文件夹目录</param>
		/// <param name="root">是否跟目录</param>
		public DirectoryItem(DirectoryInfo directoryInfo, bool root, string id = null) : base(id)
        {
            if (directoryInfo == null)
                throw new ArgumentNullException("directoryInfo");

            FullName = directoryInfo.FullName;
            Name = Path.GetFileName(FullName);

            // Only non-root items get Root set here; for subfolders built in GetChildren the
            // object initializer then overwrites it with the real root.
            if (!root)
            {
                Root = this;
            }
        }


        public DirectoryInfo DirectoryInfo
        {
            get { return new DirectoryInfo(FullName); }
        }

        public override ItemInfoType Type
        {
            get { return ItemInfoType.Directory; }
        }

        public override long ActualLength
        {
            get
            {
                var children = Children;
                // Children holds files and empty folders flattened together, so summing gives the
                // total bytes under this folder; a failed scan yields 0.
                return children == null ? 0 : children.Sum(child => child.ActualLength);
            }
        }

        public override bool Exists
        {
            get { return Directory.Exists(FullName); }
        }

		/// <summary>
		/// Returns files and empty subfolders, not the non-empty folders themselves, recursing
		/// depth-first. Hidden, system, device, temporary, sparse, encrypted, integrity-stream and
		/// no-scrub entries are skipped. RelativePath example: for root R, a file directly in R
		/// gets "", and a file in R\A gets "A\".
		/// </summary>
		private List<ItemInfoBase> GetChildren(DirectoryItem dirItem, bool firstLevel = false)
		{
			List<ItemInfoBase> itemChildren = new List<ItemInfoBase>();
			var dirInfo = dirItem.DirectoryInfo;
			var dirChildren = from dir in dirInfo.GetDirectories("*", SearchOption.TopDirectoryOnly)
							  where (dir.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Device | FileAttributes.Temporary | FileAttributes.SparseFile | FileAttributes.Encrypted | FileAttributes.IntegrityStream | FileAttributes.NoScrubData)) == 0
							  select new DirectoryItem(new DirectoryInfo(dir.FullName), false, dirItem.FileId)
							  {
								  Parent = dirItem,
								  Root = dirItem.Root == null ? dirItem : dirItem.Root,
								  RelativePath = dirItem.Root == null ? "" : dirItem.RelativePath + dirItem.Name + "\\"
							  };
			var files = from file in dirInfo.GetFiles("*.*", SearchOption.TopDirectoryOnly)
						where (file.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Device | FileAttributes.Temporary | FileAttributes.SparseFile | FileAttributes.Encrypted | FileAttributes.IntegrityStream | FileAttributes.NoScrubData)) == 0
						select new FileItem(new FileInfo(file.FullName), dirItem.FileId)
						{
							Parent = dirItem,
							Root = dirItem.Root == null ? dirItem : dirItem.Root,
							RelativePath = dirItem.Root == null ? "" : dirItem.RelativePath + dirItem.Name + "\\"
						};
			// The queries are deferred, so Count and the later foreach each read the disk again.
			// An empty subfolder is kept as its own entry of length 0 so empty folders still
			// appear in the list; firstLevel stops an empty root from listing itself.
			if (dirChildren.Count() == 0  && files.Count() == 0  && !firstLevel)
			{
				//包括空目录
				dirItem.Length = 0;
				itemChildren.Add(dirItem);
			}
			else
			{
				foreach (var file in files)
				{
					// Length is fixed from the file size at scan time.
					file.Length = file.ActualLength;
					itemChildren.Add(file);
				}
				foreach (var dir in dirChildren)
				{
					itemChildren.AddRange(GetChildren(dir));
				}
			}
			return itemChildren;
		}

        public List<ItemInfoBase> Children
        {
            get
            {
                if (this.children == null)
                {
					// On failure the error is logged and null is returned without caching, so the
					// next read retries the scan.
					try
					{
						this.children = GetChildren(this, true);
					}
					catch (Exception ex)
					{
						Logger.Error("Get Children error: " + ex.Message);
						return null;
					}
                }
                return this.children;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                this.children = value;
            }
        }

        public long FileCount
        {
            get
            {
                // Non-folder entries count as one file each; folder entries, which in a scanned
                // list are only empty folders, add their own FileCount of 0.
                if (Children != null)
                    return Children.Sum(child => (child as DirectoryItem) == null ? 1 : (child as DirectoryItem).FileCount);
                return 0;
            }
        }

        /// <summary>
        /// Searches depth-first for a file whose FullName equals the given value and returns null
        /// if none matches.
        /// </summary>
        internal FileItem GetChildByID(string metaDataID)
        {
            foreach (var item in this.Children)
            {
                if (item is FileItem)
                {
                    var fileItem = item as FileItem;
                    if (fileItem.FullName == metaDataID)
                    {
                        return fileItem;
                    }
                }
                if (item is DirectoryItem)
                {
                    var dirItem = item as DirectoryItem;
                    FileItem targeFileItem = dirItem.GetChildByID(metaDataID);
                    if (targeFileItem != null)
                    {
                        return targeFileItem;
                    }
                }
            }
            return null;
        }
    }
}
