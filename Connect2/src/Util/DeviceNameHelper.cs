/*
 * Checks device names against a 27-byte UTF-8 limit and derives a default name from the Windows
 * user name that fits it.
 */
using System;
using System.Linq;
using System.Text;

namespace Connect2.Util
{
    public static class DeviceNameHelper
    {
        private const int MaxLength = 27;
        
        /// <summary>
        /// The name is valid only if its trimmed form is non-empty and encodes to at most 27 UTF-8
        /// bytes.
        /// </summary>
        public static bool IsValidition(string name)
        {
            if (string.IsNullOrEmpty(name)
                || string.IsNullOrEmpty(name.Trim())
                || Encoding.UTF8.GetByteCount(name.Trim()) > MaxLength)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 30 ASCII characters are cut to 27. 30 three-byte characters become 27 characters (81
        /// bytes), still too long, so the second check keeps the first 9 (27 bytes). A blank name
        /// stays invalid and is returned as is.
        /// </summary>
        public static string DeviceDefaultName
        {
            get
            {
                string deviceName = Environment.UserName;
                if (!IsValidition(deviceName))
                {
                    if (deviceName.Length > MaxLength)
                    {
                        deviceName = deviceName.Substring(0, MaxLength);
                    }
                    else
                    {
                        deviceName = deviceName.Substring(0, Math.Min(9, deviceName.Length));
                    }
                }
                if (!IsValidition(deviceName))
                {
                    deviceName = deviceName.Substring(0, Math.Min(9, deviceName.Length));
                }
                return deviceName;
            }
        }
    }
}
