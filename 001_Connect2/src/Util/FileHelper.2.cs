using System;
using System.IO;
using System.Security.Cryptography;

namespace Connect2.Util
{
    public static class FileHelper
    {
        public static string GetMD5Hash(string filePath)
        {
            if (!File.Exists(filePath))
                return null;
            using (var md5 = MD5.Create())
            {
                var checksumBytes = md5.ComputeHash(File.ReadAllBytes(filePath));
                var checksum = BitConverter.ToString(checksumBytes).Replace("-", String.Empty);
                return checksum;
            }
        }

        public static string GetSHA256Hash(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            using(var sha256=SHA256.Create())
            {
                var checksumBytes = sha256.ComputeHash(File.ReadAllBytes(filePath));
                var checksum = BitConverter.ToString(checksumBytes).Replace("-", String.Empty);
                return checksum;
            }
        }

        public static void SafeDelete(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                    //Ignore the Exception
                }
            }
        }
    }
}
