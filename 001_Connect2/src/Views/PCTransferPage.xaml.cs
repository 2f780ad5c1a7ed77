using System;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;

namespace Connect2.Views
{
    /// <summary>
    /// Interaction logic for PCTransferPage.xaml
    /// </summary>
    public partial class PCTransferPage : Page
    {
        public PCTransferPage()
        {
            this.InitializeComponent();
        }

        private void NavigateTransfer(object sender, RoutedEventArgs e)
        {
            // Resolves to "/Connect2;component/Views/Pages/TransferPage.xaml"; that file must
            // exist, and the NavigationToken listener performs the navigation.
            Messenger.Default.Send(new Uri(string.Format("/Connect2;component/Views/Pages/{0}Page.xaml", "Transfer"), UriKind.RelativeOrAbsolute), "NavigationToken");
        }
    }
}
