using System;
using System.IO;
using System.Linq;

namespace Connect2.Util
{
    /// <summary>
    /// Sorts a phone file name into the kinds the browse page shows an icon for. A null or
    /// extension-less name is of no kind.
    /// </summary>
    public static class BrowseContentHelper
    {
        public static bool IsPicutre(string name)
        {
            return MimeTypeHelper.GetMimeType(name).StartsWith("image");
        }

        public static bool IsVideo(string name)
        {
            return MimeTypeHelper.GetMimeType(name).StartsWith("video");
        }

        public static bool IsAudio(string name)
        {
            return MimeTypeHelper.GetMimeType(name).StartsWith("audio");
        }

        public static bool IsDocument(string name)
        {
            return HasExtension(name, ".doc", ".docx", ".odt", ".rtf", ".txt", ".pdf");
        }

        public static bool IsPPT(string name)
        {
            return HasExtension(name, ".ppt", ".pptx", ".pps", ".ppsx", ".odp");
        }

        public static bool IsExcel(string name)
        {
            return HasExtension(name, ".xls", ".xlsx", ".csv", ".ods");
        }

        public static bool IsZip(string name)
        {
            return HasExtension(name, ".zip", ".rar", ".7z", ".gz", ".tar");
        }

        private static bool HasExtension(string name, params string[] extensions)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            var extension = Path.GetExtension(name);
            return extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}
