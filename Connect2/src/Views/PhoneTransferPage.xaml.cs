/*
 * The phone transfer page. It gives its send and receive button titles a common height once
 * loaded, and it routes navigation and dropped files the same way as the PC transfer page: a
 * message under the Navigation token and the connection view model's DropFile command.
 */
namespace Connect2.Views
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using CommonServiceLocator;
    using Connect2.Util;
    using Connect2.ViewModels;
    using GalaSoft.MvvmLight.Messaging;

    /// <summary>
    /// Interaction logic for PhoneTransferPage.xaml
    /// </summary>
    public partial class PhoneTransferPage : Page
    {
        public PhoneTransferPage()
        {
            this.InitializeComponent();
            this.Loaded += this.PhoneTransferPage_Loaded;
        }

        private void PhoneTransferPage_Loaded(object sender, RoutedEventArgs e)
        {
            // ActualHeight is only measured after layout, which is why this runs on Loaded; titles
            // of 40 and 56 units both become 56.
            var height = Math.Max(SendButtonTitle.ActualHeight, ReceiveButtonTitle.ActualHeight);
            SendButtonTitle.Height = height;
            ReceiveButtonTitle.Height = height;
        }

        private void NavigateTransfer(object sender, RoutedEventArgs e)
        {
            // The listener for the Navigation token moves to the URI built from NavigationUriBase
            // and "Transfer".
            Messenger.Default.Send(new Uri(string.Format(UriBase.NavigationUriBase, "Transfer"), UriKind.RelativeOrAbsolute), Tokens.Navigation);
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // Dropped files and folders are sent like chosen ones.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Non-file drops are ignored.
                ServiceLocator.Current.GetInstance<ConnectionViewModel>().DropFile.Execute(e.Data.GetData(DataFormats.FileDrop));
            }
        }
    }
}
