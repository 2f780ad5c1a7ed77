/*
 * Represents a folder offered for transfer as a lazily built tree of DirectoryItem and FileItem
 * nodes read from disk. The first access to Children enumerates one level of the folder, skipping
 * items with system, hidden or similar attributes, and wires each child's Parent, Root and
 * RelativePath. ActualLength and FileCount walk the whole tree, so they touch the disk for every
 * level not yet loaded. State changes go through the ItemInfoBase helpers, so a directory nested
 * under a root reports to that root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;
using NLog;

namespace Connect2.Models.Core
{
    public class DirectoryItem : ItemInfoBase
    {
        private ItemInfoState state;

        private List<ItemInfoBase> children;

        /// <summary>
        /// JSON deserialization enters here with root set to true, so Root stays null and the item
        /// acts as the top of its tree.
        /// </summary>
        [JsonConstructor]
        public DirectoryItem(string fullname) : this(fullname, true)
        { }

        /// <summary>
        /// Throws for a null or empty path. When root is false the item points Root at itself,
        /// though the object initializer in Children then overwrites Root with the tree's top
        /// directory.
        /// </summary>
        public DirectoryItem(string fullname, bool root, string id = null) : base(ItemInfoType.Directory, id)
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

            if (!root)
            {
                this.Root = this;
            }
        }

        public DirectoryInfo DirectoryInfo
        {
            get
            {
                return new DirectoryInfo(this.FullName);
            }
        }
       
        /// <summary>
        /// Sums the children's ActualLength recursively; for a file this reads its current size on
        /// disk. Reading it forces Children to load at every level.
        /// </summary>
        public override long ActualLength
        {
            get
            {
                if (this.Children != null)
                {
                    return this.Children.Sum(child => child.ActualLength);
                }

                return 0;
            }
        }

        public override ItemInfoState State
        {
            get
            {
                return state;
            }

            // Only a real change triggers the root update. A root-level directory (Root null) that
            // reaches Completed also re-announces FullName so bound views refresh.
            set
            {
                if (base.Set<ItemInfoState>("State", ref state, value))
                {
                    this.ManagerRootStatus();

                    if (this.Root == null && this.State == ItemInfoState.Completed)
                    {
                        this.RaisePropertyChanged("FullName");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the list once and caches it; later reads return the same list even if the folder
        /// changes on disk. Every child reuses this directory's FileId, so all nodes of a tree
        /// share one id.
        /// </summary>
        public List<ItemInfoBase> Children
        {
            get
            {
                if (this.children == null)
                {
                    this.children = new List<ItemInfoBase>();
                   
                    DirectoryInfo di = this.DirectoryInfo;

                    // RelativePath is empty for children of the top directory and grows one
                    // segment per level below it. For a top folder "Photos" with subfolder "Trip",
                    // items inside "Trip" get "Trip\\", and items one level deeper get
                    // "Trip\\<name>\\".
                    IEnumerable<DirectoryItem> directories = from dir in di.GetDirectories("*", SearchOption.TopDirectoryOnly)
                                                             where ((dir.Attributes & (FileAttributes.System | FileAttributes.Hidden | FileAttributes.Device | FileAttributes.Temporary | FileAttributes.SparseFile | FileAttributes.Encrypted | FileAttributes.IntegrityStream | FileAttributes.NoScrubData)) == 0)
                                                             select new DirectoryItem(dir.FullName, false, this.FileId)
                                                             {
                                                                 Parent = this,
                                                                 Root = (this.Root == null) ? this : this.Root,
                                                                 RelativePath = (this.Parent == null || this.RelativePath == null) ? "" : this.RelativePath + this.Name + "\\"
                                                             };

                    foreach (DirectoryItem dir in directories)
                    {
                        // A subdirectory's Length is set to its full recursive size, which loads
                        // that subtree now.
                        dir.Length = dir.ActualLength;
                        this.children.Add(dir);
                    }

                    // get files
                    IEnumerable<FileItem> files = from file in di.GetFiles("*.*", SearchOption.TopDirectoryOnly)
                                                  where ((file.Attributes & (FileAttributes.System | FileAttributes.Hidden | FileAttributes.Device | FileAttributes.Temporary | FileAttributes.SparseFile | FileAttributes.Encrypted | FileAttributes.IntegrityStream | FileAttributes.NoScrubData)) == 0)
                                                  select new FileItem(file.FullName, this.FileId)
                                                  {
                                                      Parent = this,
                                                      Root = (this.Root == null) ? this : this.Root,
                                                      RelativePath = (this.Parent == null || this.RelativePath == null) ? "" : this.RelativePath + this.Name + "\\"
                                                  };

                    foreach (FileItem file in files)
                    {
                        file.Length = file.ActualLength;
                        this.children.Add(file);
                    }
                }
              
                return this.children;
            }

            // Null is rejected so the lazy loader never rebuilds over an assigned list.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                this.children = value;
            }
        }

        /// <summary>
        /// Counts files only, recursing into subdirectories; an empty folder contributes 0.
        /// </summary>
        public long FileCount
        {
            get
            {
                if (this.Children != null)
                {
                    return this.Children.Sum(child =>
                    {
                        DirectoryItem aDirectory = child as DirectoryItem;

                        if (aDirectory != null)
                        {
                            return aDirectory.FileCount;
                        }
                        else
                        {
                            return 1;
                        }
                    });
                }

                return 0;
            }
        }

        /// <summary>
        /// Depth-first search that matches a file whose FullName equals metaDataID, returning the
        /// first hit or null. It loads every subtree it visits.
        /// </summary>
        internal FileItem GetChildByID(string metaDataID)
        {
            foreach (ItemInfoBase child in this.Children)
            {
                FileItem af = child as FileItem;
                if (af != null && af.FullName == metaDataID)
                {
                    return af;
                }

                DirectoryItem dd = child as DirectoryItem;
                if (dd != null)
                {
                    FileItem f = dd.GetChildByID(metaDataID);

                    if (f != null)
                    {
                        return f;
                    }
                }
            }

            return null;
        }
    }

}
