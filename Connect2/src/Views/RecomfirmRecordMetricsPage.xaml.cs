namespace Connect2.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Asks again after consent is declined or withdrawn: Accept enables metrics, Decline(false)
    /// quits the app.
    /// </summary>
    public partial class RecomfirmRecordMetricsPage : Page
    {
        public RecomfirmRecordMetricsPage()
        {
            this.InitializeComponent();
        }
    }
}
