using System;
using System.IO;
using Connect2.Protocol.Command.Support;
using GalaSoft.MvvmLight;
using CommonServiceLocator;

namespace Connect2.Models.Core
{
    /// <summary>
    /// Picks a thumbnail for a browsed phone item: the cached file when it exists, otherwise a
    /// packed icon chosen by item and browse type.
    /// </summary>
    public class PhoneItemInfo : ObservableObject
    {
        /// <summary>
        /// Resolved on every construction, so the ServiceLocator must be set up before any
        /// PhoneItemInfo is created.
        /// </summary>
        Util.Configuration config = ServiceLocator.Current.GetInstance<Util.Configuration>();
        public PhoneItemInfo(ItemInfoBase itemInfo, Protocol.BrowseType type)
        {
            ItemInfo = itemInfo;
            Type = type;
            // Remote.ID and MediaStoreId come from the phone and become path parts. The folder is
            // created and DefaultThumbnail set only when both resolved paths stay inside their
            // parent. An ID of "..\x" leaves DefaultThumbnail null.
            if (itemInfo != null && itemInfo.Remote != null && !string.IsNullOrEmpty(itemInfo.Remote.ID))
            {
                var remoteCachePath = Path.Combine(config.DefaultThumbnailPath,itemInfo.Remote.ID);
                var thumbnailPath = Path.Combine(remoteCachePath, itemInfo.MediaStoreId + config.DefaultThumbnailSuffix);
                if (IsWithinFolder(config.DefaultThumbnailPath, remoteCachePath) && IsWithinFolder(remoteCachePath, thumbnailPath))
                {
                    if (!Directory.Exists(remoteCachePath))
                    {
                        Directory.CreateDirectory(remoteCachePath);
                    }
                    DefaultThumbnail = thumbnailPath;
                }
            }
        }

        private static bool IsWithinFolder(string baseFolder, string path)
        {
            // The trailing separator stops a sibling like C:\t2\a matching root C:\t\. An empty
            // base means the current directory. The base itself does not count as inside.
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public string Thumbnail
        {
            get
            {
                if (!HasThumbnail())
                {
                    // Directories always get the folder icon. ItemInfo must be non-null here,
                    // although the constructor accepts null.
                    if (ItemInfo.Type == ItemInfoType.Directory)
                    {
                        return "/Connect2;component/Resources/Images/Browse/Folder.png";
                    }

                    switch (Type)
                    {
                        case Protocol.BrowseType.Audio:
                            return "/Connect2;component/Resources/Images/Browse/Music.png";
                        case Protocol.BrowseType.Image:
                            return "/Connect2;component/Resources/Images/Browse/Picture.png";
                        case Protocol.BrowseType.Video:
                            return "/Connect2;component/Resources/Images/Browse/Video.png";
                        case Protocol.BrowseType.Files:
                            if (Util.BrowseContentHelper.IsPicutre(ItemInfo?.Name))
                            {
                                return "/Connect2;component/Resources/Images/Browse/Picture.png";
                            }
                            else if (Util.BrowseContentHelper.IsVideo(ItemInfo?.Name))
                            {
                                return "/Connect2;component/Resources/Images/Browse/Video.png";
                            }
                            else if (Util.BrowseContentHelper.IsAudio(ItemInfo?.Name))
                            {
                                return "/Connect2;component/Resources/Images/Browse/Music.png";
                            }
                            else if (Util.BrowseContentHelper.IsDocument(ItemInfo?.Name))
                            {
                                return "/Connect2;component/Resources/Images/Browse/Document.png";
                            }
                            else if (Util.BrowseContentHelper.IsPPT(ItemInfo?.Name))
                            {
                                return "/Connect2;component/Resources/Images/Browse/powerpoint.png";
                            }
                            else if (Util.BrowseContentHelper.IsExcel(ItemInfo?.Name))
                            {
                                return "/Connect2;component/Resources/Images/Browse/Excel.png";
                            }
                            else if (Util.BrowseContentHelper.IsZip(ItemInfo?.Name))
                            {
                                return "/Connect2;component/Resources/Images/Browse/zip_file.png";
                            }
                            else
                            {
                                return "/Connect2;component/Resources/Images/Browse/Generic_file.png";
                            }
                        default:
                            return "/Connect2;component/Resources/Images/Browse/Generic_file.png";
                    }
                }
                else
                {
                    return DefaultThumbnail;
                }
            }
        }

        public string DefaultThumbnail { get; set; }

        public Protocol.BrowseType Type { get; }

        public ItemInfoBase ItemInfo { get; }

        public bool HasThumbnail()
        {
            // False for directories, for a null DefaultThumbnail and for a missing file. It is
            // re-checked on every read of Thumbnail.
            return ItemInfo.Type == ItemInfoType.File && File.Exists(DefaultThumbnail);
        }

        public void UpdateThumbnail()
        {
            // The getter re-checks the disk, so call this after the thumbnail file is written.
            this.RaisePropertyChanged("Thumbnail");
        }
    }
}
