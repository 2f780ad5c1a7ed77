/*
 * The page for sending from the PC. A button asks for navigation to the transfer page, and files
 * dropped on the page are passed to the connection view model's DropFile command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CommonServiceLocator;
using Connect2.Util;
using Connect2.ViewModels;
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
            // NavigationUriBase is formatted with "Transfer" and sent under the Navigation token,
            // so the listener for that token performs the navigation.
            Messenger.Default.Send(new Uri(string.Format(UriBase.NavigationUriBase, "Transfer"), UriKind.RelativeOrAbsolute), Tokens.Navigation);
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // Dropped files and folders are sent like chosen ones.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // For FileDrop data, GetData returns the dropped paths as a string array; drops of
                // any other format are ignored.
                ServiceLocator.Current.GetInstance<ConnectionViewModel>().DropFile.Execute(e.Data.GetData(DataFormats.FileDrop));
            }
        }
    }
}
