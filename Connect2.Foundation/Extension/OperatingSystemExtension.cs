using System;

namespace Connect2.Foundation.Extension
{
    /// <summary>
    /// Questions about the running operating system.
    /// </summary>
    public static class OperatingSystemExtension
    {
        /// <summary>
        /// True on Windows NT with major version 10 or later (Windows 10 and 11 both report 10).
        /// </summary>
        public static bool IsWindows10(OperatingSystem os)
        {
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 10;
        }
    }
}
