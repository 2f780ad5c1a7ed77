/*
 * Groups one device's auto-sync transfers into three SyncItem categories for photos, music and
 * videos. Each category is rooted at the configured default folder for its media type, with the
 * device ID added as a subfolder. The Kinds flags decide which categories start Pending instead of
 * Idle and which ones GetSyncingChildren and GetGrandChildren return. Files are routed to a
 * category by media type; the category becomes the file's Root and adds the file's Length to its
 * own. GetCurrentStatus turns the current counts and times into an AutoSyncRecord.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Connect2.DB;
using Connect2.Util;
using System.Security.Cryptography;
using CommonServiceLocator;
using Newtonsoft.Json;
using System.IO;

namespace Connect2.Models.Core
{
    public class AutoSyncItems
    {
        private Device targetDevice;
        /// <summary>
        /// targetDevice must not be null. An empty ID means the category folders are the configured
        /// defaults without a per-device subfolder.
        /// </summary>
        public AutoSyncItems(AutoSyncKindType kind, AutoSyncActionType action, Device targetDevice)
        {
            Action = action;
            Kinds = kind;
            Children = new List<ItemInfoBase>();
            this.targetDevice = targetDevice;

            Configuration config = ServiceLocator.Current.GetInstance<Configuration>();
            string photosPath = config.DefaultPicturesPath;
            if (!String.IsNullOrEmpty(targetDevice.ID))
            {
                // For example, DefaultPicturesPath joined with the device ID gives a per-device
                // pictures folder.
                photosPath = Path.Combine(photosPath, targetDevice.ID);
            }
            Photos = new SyncItem(photosPath, Connect2.Resources.Strings.Browse.Pictures);
            Photos.State = ItemInfoState.Idle;
            Photos.Remote = targetDevice;

            string audiosPath = config.DefaultMusicPath;
            if (!String.IsNullOrEmpty(targetDevice.ID))
            {
                audiosPath = Path.Combine(audiosPath, targetDevice.ID);
            }
            Audios = new SyncItem(audiosPath, Connect2.Resources.Strings.Browse.Music);
            Audios.State = ItemInfoState.Idle;
            Audios.Remote = targetDevice; 

            string videosPath = config.DefaultVideosPath;
            if (!String.IsNullOrEmpty(targetDevice.ID))
            {
                videosPath = Path.Combine(videosPath, targetDevice.ID);
            }
            Videos = new SyncItem(videosPath, Connect2.Resources.Strings.Browse.Video);
            Videos.State = ItemInfoState.Idle;
            Videos.Remote = targetDevice;

            // Categories not selected in Kinds stay Idle.
            if (Kinds.HasFlag(AutoSyncKindType.Audio))
            {
                Audios.State = ItemInfoState.Pending;
            }
            if (Kinds.HasFlag(AutoSyncKindType.Video))
            {
                Videos.State = ItemInfoState.Pending;
            }
            if (Kinds.HasFlag(AutoSyncKindType.Photo))
            {
                Photos.State = ItemInfoState.Pending;
            }
            // Children always holds photos, audios and videos in that order, whatever Kinds
            // selects.
            Children.Add(Photos);
            Children.Add(Audios);
            Children.Add(Videos);
        }


        public SyncItem Photos { get; }
        public SyncItem Audios { get; }
        public SyncItem Videos { get; }

        public List<ItemInfoBase> Children { get; }

        public AutoSyncActionType Action { get; set; }

        public AutoSyncKindType Kinds { get; set; }

        public DateTime SyncFinishedTime { get; set; }

        public DateTime SyncStartTime { get; set; }


        /// <summary>
        /// Checks all three categories regardless of Kinds; true when any child is Pending or
        /// Transfering.
        /// </summary>
        public bool IsOngoing
        {
            get
            {
                return this.Photos.IsOngoing || this.Audios.IsOngoing || this.Videos.IsOngoing;
            }
        }

        /// <summary>
        /// Returns the selected categories in the order photo, video, audio, which differs from the
        /// order of Children.
        /// </summary>
        public List<ItemInfoBase> GetSyncingChildren()
        {
            List<ItemInfoBase> syncingChildren = new List<ItemInfoBase>();
            if (Kinds.HasFlag(AutoSyncKindType.Photo))
            {
                syncingChildren.Add(Photos);
            }
            if (Kinds.HasFlag(AutoSyncKindType.Video))
            {
                syncingChildren.Add(Videos);
            }
            if (Kinds.HasFlag(AutoSyncKindType.Audio))
            {
                syncingChildren.Add(Audios);
            }
            return syncingChildren;
        }

        private bool IsAlreadySyncToday()
        {
            // Compares only the calendar date of SyncFinishedTime with local now. An unset time,
            // with year 1, never matches.
            if (this.SyncFinishedTime.Year == DateTime.Now.Year
                && this.SyncFinishedTime.Month == DateTime.Now.Month
                && this.SyncFinishedTime.Day == DateTime.Now.Day)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only File items are routed, and other item types are ignored. Image is checked before
        /// audio and audio before video. A file of none of these types throws.
        /// </summary>
        public void AddChildren(ItemInfoBase item)
        {
            if (item.Type == ItemInfoType.File)
            {
                if (((FileItem)item).IsImage)
                {
                    Photos.AddChildren(item);
                }
                else if (((FileItem)item).IsAudio)
                {
                    Audios.AddChildren(item);
                }
                else if (((FileItem)item).IsVideo)
                {
                    Videos.AddChildren(item);
                }
                else
                {
                    throw new Exception();
                }
            }
        }

        /// <summary>
        /// Any category with no children is set to Completed, whatever its Kinds flag. The state is
        /// set directly, without running ManagerItemState.
        /// </summary>
        public void CheckNoFileChildren()
        {
            this.Children.ForEach(item =>
            {
                if (item as SyncItem != null)
                {
                    SyncItem syncItem = (item as SyncItem);
                    if (syncItem.Count == 0)
                    {
                        syncItem.State = ItemInfoState.Completed;
                    }
                }
            });
        }

        public void AddChildren(List<ItemInfoBase> items)
        {
            items.ForEach(AddChildren);
        }

        /// <summary>
        /// Searches the categories in the order of Children and returns the first match, or null.
        /// </summary>
        public FileItem GetItemByID(string fileId)
        {
            foreach (var item in Children)
            {
                if (item != null && item.Type == ItemInfoType.AutoSync)
                {
                    FileItem child = (item as SyncItem).GetChildByID(fileId);
                    if (child != null)
                    {
                        return child;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns only the children of the categories selected in Kinds.
        /// </summary>
        public List<ItemInfoBase> GetGrandChildren()
        {
            List<ItemInfoBase> children = new List<ItemInfoBase>();
            if (Kinds.HasFlag(AutoSyncKindType.Photo))
            {
                children.AddRange(this.Photos.Children);
            }
            if (Kinds.HasFlag(AutoSyncKindType.Video))
            {
                children.AddRange(this.Videos.Children);
            }
            if (Kinds.HasFlag(AutoSyncKindType.Audio))
            {
                children.AddRange(this.Audios.Children);
            }
            return children;
        }

        /// <summary>
        /// Sums the Length of all three categories regardless of Kinds; each category's Length is
        /// the total of the children added to it. For example, 100 + 0 + 50 gives 150.
        /// </summary>
        public long GetGrandChildrenLength()
        {
            long count = 0;
            foreach (var item in this.Children)
            {
                count += item.Length;
            }
            return count;
        }

        public AutoSyncRecord GetCurrentStatus(AutoSyncResult autoSyncResult)
        {
            // File counts cover all three categories regardless of Kinds, and OtherFileNumber is
            // always 0.
            return new AutoSyncRecord()
            {
                DeviceID = this.targetDevice.ID,
                SyncAction = this.Action,
                SyncKind = this.Kinds,
                StartTime = this.SyncStartTime,
                EndTime = this.SyncFinishedTime,
                AudioFileNumber = this.Audios.Children.Count,
                ImageFileNumber = this.Photos.Children.Count,
                VedioFileNumber = this.Videos.Children.Count,
                OtherFileNumber = 0,
                SyncResult = autoSyncResult
            };
        }
    }


    /// <summary>
    /// The auto sync item by type.
    /// </summary>
    public class SyncItem : ItemInfoBase
    {
        /// <summary>
        /// Used when deserialising from JSON. A null or empty name throws ArgumentNullException,
        /// and every instance is marked as received.
        /// </summary>
        [JsonConstructorAttribute]
        public SyncItem(string fullName, string name, string id = null)
            : base(id)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            this.FullName = fullName;
            this.Name = name;
            this.Children = new List<ItemInfoBase>();
            this.IsReceived = true;
        }

        public List<ItemInfoBase> Children { get; }

        public long Count
        {
            get
            {
                return (this.Children == null) ? 0 : this.Children.Count;
            }
        }

        public bool IsOngoing
        {
            get
            {
                return Children.Any(o => o.State == ItemInfoState.Transfering || o.State == ItemInfoState.Pending);
            }
        }

        public override ItemInfoType Type
        {
            get
            {
                return ItemInfoType.AutoSync;
            }
        }

        public override long ActualLength
        {
            get
            {
                // Computed on each read from the children, unlike Length, which grows only through
                // AddChildren.
                return Children.Sum(child => child.ActualLength);
            }
        }

        public override bool Exists
        {
            get
            {
                // A sync category exists when its folder exists, not when a file exists.
                return Directory.Exists(FullName);
            }
        }

        /// <summary>
        /// Sets this category as the item's Root and adds the item's Length to the category total.
        /// </summary>
        public void AddChildren(ItemInfoBase item)
        {
            item.Root = this;
            this.Length += item.Length;
            this.Children.Add(item);
        }

        /// <summary>
        /// Adds the children.
        /// </summary>
        /// <param name="items">Items.</param>
        public void AddChildren(List<ItemInfoBase> items)
        {
            items.ForEach(AddChildren);
        }

        /// <summary>
        /// Returns the first child with a matching FileId, cast to FileItem, or null when none
        /// matches.
        /// </summary>
        internal FileItem GetChildByID(string fileId)
        {
            foreach (var item in Children)
            {
                if (item != null && item.FileId == fileId)
                {
                    return (FileItem)item;
                }
            }
            return null;
        }


        /// <summary>
        /// From parent to children status propagation.
        /// </summary>
        protected void ManagerChildStatus()
        {
            // Applies only to a top-level item that has children. Cancel or SocketError is copied
            // to every child's State without recursing into the children.
            if (Root == null && Children.Count > 0)
            {
                if (this.State == ItemInfoState.Cancel || this.State == ItemInfoState.SocketError)
                {
                    this.Children.ForEach((o) =>
                    {
                        o.State = this.State;
                    });
                }
            }

        }

    }

}
