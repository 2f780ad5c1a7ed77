/*
 * Wraps any control as dialog content and acts as a flyout. On close it asks listeners to close
 * the dialog, then runs the wrapped control's cancel command if it offers one.
 */
namespace Connect2.Views
{
    using GalaSoft.MvvmLight.Messaging;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Connect2.Views.Controls;
    /// <summary>
    /// Interaction logic for ContentDialog.xaml
    /// </summary>
    public partial class ContentDialog : UserControl, IFlyout
    {
        private Control contorl = null;

        public ContentDialog(Control contorl)
        {
            this.contorl = contorl;
            this.InitializeComponent();
            this.DialogContent.Content = this.contorl;
        }

        public void OnCancel()
        {
            // The command runs only when the content implements IDialogCancel, has a non-null
            // command and that command's CanExecute accepts the parameter; otherwise cancelling
            // does nothing further.
            IDialogCancel dialogCancel = this.contorl as IDialogCancel;
            if (dialogCancel != null && dialogCancel.Command != null && dialogCancel.Command.CanExecute(dialogCancel.CommandParameter))
            {
                dialogCancel.Command.Execute(dialogCancel.CommandParameter);
            }
        }

        private void CloseDialog(object sender, RoutedEventArgs e)
        {
            // The close request is sent before the cancel command runs.
            Messenger.Default.Send<string>(null, Tokens.CloseDialog);
            this.OnCancel();
        }
    }
}
