/*
 * A dialog that asks for the PIN while a connection to a named device is being verified. It
 * listens for ContextState messages only while it is on screen, and it asks to be closed when the
 * state becomes Connected or when Cancel is pressed. Its cancel button's command is exposed
 * through IDialogCancel so that a hosting dialog can run it.
 */
namespace Connect2.Views
{
    using Connect2.Models.Core;
    using Connect2.Resources.Strings;
    using GalaSoft.MvvmLight.Messaging;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for ConnectingRequestDialog.xaml
    /// </summary>
    public partial class ConnectingRequestDialog : UserControl, IDialogCancel
    {
        public ConnectingRequestDialog(string deviceName)
        {
            this.InitializeComponent();
            this.Title.Text = string.Format(Dialog.VerifyPinTitle, deviceName);
            // Registering on Loaded and unregistering on Unloaded keeps the messenger subscription
            // tied to the time the dialog is shown; a reloaded dialog registers again.
            this.Loaded += (sender, e) => Messenger.Default.Register<ContextState>(this, this.HandlerContextState);
            this.Unloaded += (sender, e) => Messenger.Default.Unregister<ContextState>(this);
        }

        /// <summary>
        /// The dialog closes once the PIN has led to a connection.
        /// </summary>
        private void HandlerContextState(ContextState state)
        {
            if (state == ContextState.Connected)
            {
                // A null string sent under the CloseDialog token is only a signal, and whoever
                // registered for that token does the closing.
                Messenger.Default.Send<string>(null, Tokens.CloseDialog);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting the password starts the check with the requesting PC.
            this.Pin.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        /// <summary>
        /// Returns whatever command the cancel button is bound to, so a host can cancel without
        /// knowing this control's layout.
        /// </summary>
        public ICommand Command
        {
            get
            {
                return this.CancelButton.Command;
            }
        }

        public object CommandParameter
        {
            get
            {
                return this.CancelButton.CommandParameter;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only asks for the dialog to close; the cancel command itself is run by a host
            // such as ContentDialog.
            Messenger.Default.Send<string>(null, Tokens.CloseDialog);
        }
    }
}
