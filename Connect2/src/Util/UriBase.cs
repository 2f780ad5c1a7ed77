/*
 * Builds relative pack URIs for the app's XAML pages by putting a page prefix into a fixed
 * template.
 */
using System;

namespace Connect2.Util
{
    public static partial class UriBase
    {
        public const string NavigationUriBase = "/Connect2;component/Views/Pages/{0}Page.xaml";

        public static Uri Home
        {
            get { return GetPage("Home"); }
        }

        public static Uri Settings
        {
            get { return GetPage("Setting"); }
        }

        public static Uri AllTransfer
        {
            get { return GetPage("Transfer"); }
        }

        public static Uri Connecting
        {
            get { return GetPage("TransferEntrance"); }
        }

        public static Uri AutoSync
        {
            get { return GetPage("AutoSync"); }
        }

        public static Uri ScanQR
        {
            get { return GetPage("ScanQRCode"); }
        }

        /// <summary>
        /// "Setting" gives "/Connect2;component/Views/Pages/SettingPage.xaml". The leading slash
        /// makes it a relative URI, and callers pass the prefix without the "Page" suffix.
        /// </summary>
        public static Uri GetPage(string pageName)
        {
            return new Uri(string.Format(NavigationUriBase, pageName), UriKind.RelativeOrAbsolute);
        }
    }
}
