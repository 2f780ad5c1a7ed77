using System;
using GalaSoft.MvvmLight.Messaging;
using Connect2.Views;

namespace Connect2.Util
{
    /// <summary>
    /// Asks the main window to show a page: the Uri goes out on "NavigationToken", which
    /// MainWindow handles on the UI thread.
    /// </summary>
    public static class NavigationHelper
    {
        public static void Navigate(Uri uri)
        {
            Messenger.Default.Send<Uri>(uri, Tokens.Navigation);
        }
    }
}
