using System.IO;
using System.Text;

namespace Connect2.Util
{
    /// <summary>
    /// Gives a folder a display name in the Windows shell through its desktop.ini, so a folder
    /// named after a device ID shows the device's name.
    /// </summary>
    public static class LocalizedResourceNameHelper
    {
        public static void SetLocalizedResourceName(string folder, string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                return;
            }

            var desktopIni = Path.Combine(folder, "desktop.ini");
            File.WriteAllText(desktopIni, "[.ShellClassInfo]\r\nLocalizedResourceName=" + displayName + "\r\n", Encoding.Unicode);
            File.SetAttributes(desktopIni, FileAttributes.Hidden | FileAttributes.System);

            // The shell reads desktop.ini only in a folder marked System (or ReadOnly).
            File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.System);
        }
    }
}
