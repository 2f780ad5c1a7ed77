/*
 * Tells the user that the named device refused the connection and asks for the dialog to close
 * when OK is pressed.
 */
using Connect2.Resources.Strings;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Controls;

namespace Connect2.Views
{
    /// <summary>
    /// Interaction logic for RejectedDialog.xaml
    /// </summary>
    public partial class RejectedDialog : UserControl
    {
        public RejectedDialog(string deviceName)
        {
            this.InitializeComponent();
            this.Title.Text = string.Format(Dialog.ConnectionRefused, deviceName);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Closing is left to the listener for the CloseDialog token.
            Messenger.Default.Send<string>(null, Tokens.CloseDialog);
        }
    }
}
