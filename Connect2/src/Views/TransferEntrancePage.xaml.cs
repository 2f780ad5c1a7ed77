namespace Connect2.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Where a transfer starts (UriBase.Connecting): the user picks the direction, and
    /// NavigationViewModel.ChangedNavigateTransferPage leads on to the page for it.
    /// </summary>
    public partial class TransferEntrancePage : Page
    {
        public TransferEntrancePage()
        {
            this.InitializeComponent();
        }
    }
}
