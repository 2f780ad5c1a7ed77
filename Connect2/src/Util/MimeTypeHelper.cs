using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace Connect2.Util
{
    /// <summary>
    /// The MIME type of a file name, from its extension; never null.
    /// </summary>
    public static class MimeTypeHelper
    {
        private const string DefaultMimeType = "application/octet-stream";

        /// <summary>
        /// Phone media types that the framework's table may lack.
        /// </summary>
        private static readonly Dictionary<string, string> PhoneMediaTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".webp", "image/webp" },
            { ".heic", "image/heic" },
            { ".heif", "image/heif" },
            { ".mkv", "video/x-matroska" },
            { ".amr", "audio/amr" },
            { ".wma", "audio/x-ms-wma" },
        };

        public static string GetMimeType(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return DefaultMimeType;
            }

            string mimeType;
            if (PhoneMediaTypes.TryGetValue(Path.GetExtension(fileName), out mimeType))
            {
                return mimeType;
            }

            return MimeMapping.GetMimeMapping(fileName) ?? DefaultMimeType;
        }
    }
}
