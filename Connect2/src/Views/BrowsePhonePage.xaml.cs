/*
 * Lets the phone-browsing page step back to the previous page through its hosting window.
 */
namespace Connect2.Views
{
    using GalaSoft.MvvmLight.Messaging;
    using System.Windows;
    using System.Windows.Controls;
    using CommonServiceLocator;
    using Connect2.Views.Controls;

    /// <summary>
    /// Interaction logic for BrowsePhonePage.xaml
    /// </summary>
    public partial class BrowsePhonePage : Page
    {
        private void GoBack(object sender, RoutedEventArgs e)
        {
            // If the page's parent is not a Connect2Window, the cast yields null and no navigation
            // happens.
            Connect2Window con = this.Parent as Connect2Window;
            con?.Back();
        }
    }
}
