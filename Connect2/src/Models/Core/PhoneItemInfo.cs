/*
 * Pairs a phone-side item with a browse type and picks the image the UI shows for it. The
 * constructor works out a per-device thumbnail path under the configured thumbnail folder, creates
 * that device folder, and records the path in DefaultThumbnail. The Thumbnail getter returns that
 * path once HasThumbnail finds a file item whose thumbnail file exists on disk. Otherwise it
 * returns a packaged icon chosen by item type, browse type or file name. UpdateThumbnail tells
 * bindings to read Thumbnail again.
 */
using System;
using GalaSoft.MvvmLight;
using System.Windows.Threading;
using Connect2.Models.Protocol;
using System.IO;
using Connect2.Util;
using CommonServiceLocator;
using Connect2.DB;


namespace Connect2.Models.Core
{
    public class PhoneItemInfo : ObservableObject
    {
        /// <summary>
        /// Config value.
        /// </summary>
        private Configuration config;

        public PhoneItemInfo(ItemInfoBase itemInfo, BrowseType type)
        {
            this.ItemInfo = itemInfo;
            this.Type = type;
            // Configuration is fetched from the service locator, so it must be registered there
            // before any instance is built.
            this.config = ServiceLocator.Current.GetInstance<Configuration>();
            // Without a remote ID, DefaultThumbnail stays null. File.Exists(null) is false, so
            // Thumbnail then gives a packaged icon.
            if (itemInfo != null && itemInfo.Remote != null && !String.IsNullOrEmpty(itemInfo.Remote.ID))
            {
                var thumbnailPath = Path.Combine(config.DefaultThumbnailPath, itemInfo.Remote.ID);
                // Example: a root of C:\t, remote ID dev1, MediaStoreId 42 and suffix .jpg give
                // C:\t\dev1\42.jpg.
                var thumbnail = Path.Combine(thumbnailPath, itemInfo.MediaStoreId + config.DefaultThumbnailSuffix);
                // Remote.ID and MediaStoreId come from the phone: the thumbnail is kept only when
                // both paths stay inside their parent folder.
                if (IsWithinFolder(config.DefaultThumbnailPath, thumbnailPath) && IsWithinFolder(thumbnailPath, thumbnail))
                {
                    // Only the device folder is created here. The thumbnail file itself is not
                    // written, so Thumbnail shows an icon until that file appears.
                    if (!Directory.Exists(thumbnailPath))
                    {
                        Directory.CreateDirectory(thumbnailPath);
                    }
                    this.DefaultThumbnail = thumbnail;
                }
            }
        }

        /// <summary>
        /// GetFullPath resolves .. segments before the test. With root C:\t\, the path C:\t\..\x
        /// becomes C:\x and fails the prefix check. Case is ignored in the comparison.
        /// </summary>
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
                    // Folders get the folder icon whatever the browse type.
                    if (ItemInfo.Type == ItemInfoType.Directory)
                    {
                        return "/Connect2;component/Resources/Images/Browse/Folder.png";
                    }
                    else
                    {
                        switch (Type)
                        {
                            case BrowseType.Audio:
                                return "/Connect2;component/Resources/Images/Browse/Music.png";
                            case BrowseType.Image:
                                return "/Connect2;component/Resources/Images/Browse/Picture.png";
                            case BrowseType.Video:
                                return "/Connect2;component/Resources/Images/Browse/Video.png";

                            case BrowseType.Files:
                                // Name tests run in this order, and the first match wins. A null
                                // name is passed as it is to each helper.
                                if (BrowseContentHelper.IsPicutre(ItemInfo?.Name))
                                {
                                    return "/Connect2;component/Resources/Images/Browse/Picture.png";
                                }
                                else if (BrowseContentHelper.IsVideo(ItemInfo?.Name))
                                {
                                    return "/Connect2;component/Resources/Images/Browse/Video.png";
                                }
                                else if (BrowseContentHelper.IsAudio(ItemInfo?.Name))
                                {
                                    return "/Connect2;component/Resources/Images/Browse/Music.png";
                                }
                                else if (BrowseContentHelper.IsDocument(ItemInfo?.Name))
                                {
                                    return "/Connect2;component/Resources/Images/Browse/Document.png";
                                }
                                else if (BrowseContentHelper.IsPPT(ItemInfo?.Name))
                                {
                                    return "/Connect2;component/Resources/Images/Browse/powerpoint.png";
                                }
                                else if (BrowseContentHelper.IsExcel(ItemInfo?.Name))
                                {
                                    return "/Connect2;component/Resources/Images/Browse/Excel.png";
                                }
                                else if (BrowseContentHelper.IsZip(ItemInfo?.Name))
                                {
                                    return "/Connect2;component/Resources/Images/Browse/zip_file.png";
                                }
                                else
                                {
                                    return "/Connect2;component/Resources/Images/Browse/Generic_file.png";
                                }
                            // Any other browse type gets the generic icon.
                            default:
                                return "/Connect2;component/Resources/Images/Browse/Generic_file.png";
                        }
                    }
                }
                return DefaultThumbnail;
            }
        }

        public string DefaultThumbnail { get; set; }

        public BrowseType Type { get; }

        public ItemInfoBase ItemInfo { get; }

        public bool HasThumbnail()
        {
            // Folders never count as having a thumbnail, even when a file exists at
            // DefaultThumbnail.
            return this.ItemInfo.Type == ItemInfoType.File && File.Exists(this.DefaultThumbnail);
        }

        public void UpdateThumbnail()
        {
            // Nothing is cached. Bindings run the getter again, which checks the disk again, so
            // the icon switches to the image once the thumbnail file is saved.
            RaisePropertyChanged("Thumbnail");
        }
    }
}
