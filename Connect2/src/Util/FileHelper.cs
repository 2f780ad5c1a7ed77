/*
 * Computes file hashes and deletes files without throwing on failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Connect2.Util
{
    public static class FileHelper
    {
        /// <summary>
        /// Reads the whole file into memory. The result is uppercase hex with dashes removed, 32
        /// characters for MD5 and 64 for SHA256, or null when the file is missing.
        /// </summary>
        public static string GetMD5Hash(string filePath)
        {
            if (File.Exists(filePath))
            {
                var md5 = MD5.Create();
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(filePath))).Replace("-", string.Empty);
            }

            return null;
        }

        public static string GetSHA256Hash(string filePath)
        {
            if (File.Exists(filePath))
            {
                var hasher = SHA256.Create();
                return BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(filePath))).Replace("-", string.Empty);
            }

            return null;
        }

        /// <summary>
        /// A missing file or a failed delete, such as a locked file, is silently ignored.
        /// </summary>
        public static void SafeDelete(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch { }
            }
        }
    }
}
