/*
 * Validates device names and builds a default name from the Windows user name.
 */
using System;

namespace Connect2.Util
{
    public static class DeviceNameHelper
    {
        const int MaxLength = 18;

        public static bool IsValidition(string name)
        {
            // A name is valid when it is non-empty after trimming and at most 18 UTF-8 bytes.
            // Eighteen ASCII letters pass, but 10 characters of a 2-byte script (20 bytes) fail.
            return (!string.IsNullOrEmpty(name)) && (!string.IsNullOrEmpty(name.Trim())) && (System.Text.Encoding.UTF8.GetByteCount(name.Trim()) <= MaxLength);
        }

        public static string DeviceDefaultName
        {
            get
            {
                var result = Environment.UserName;
                if (!IsValidition(result))
                {
                    // An invalid name longer than 18 characters is cut to 18; a shorter invalid
                    // one (blank or multibyte) is cut to 6. The check below cuts to 6 characters
                    // again if the result is still too many bytes or blank.
                    if (result.Length > MaxLength)
                    {
                        result = result.Substring(0, MaxLength);
                    }
                    else
                    {
                        result = result.Substring(0, Math.Min(6, result.Length));
                    }
                }
                if (!IsValidition(result))
                {
                    result = result.Substring(0, Math.Min(6, result.Length));
                }

                return result;
            }
        }
    }
}
