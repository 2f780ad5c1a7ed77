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
        public BrowsePhonePage()
        {
            this.InitializeComponent();
            this.Loaded += new RoutedEventHandler(BrowsePhonePage_Loaded);
        }

        private void BrowsePhonePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the page re-enters the tree, so a selection from an
            // earlier visit is cleared each time.
            this.PhoneItems.SelectedItems.Clear();
        }

        private void GoBack(object sender, RoutedEventArgs e)
        {
            // When the page is not hosted directly in a Connect2Window, Parent does not cast and
            // nothing happens.
            Connect2.Views.Controls.Connect2Window con = this.Parent as Connect2.Views.Controls.Connect2Window;
            con?.Back();
        }
    }
}
