namespace Connect2.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// The first metrics-consent page, shown at start while consent is not given: Accept goes on
    /// to ConfigureChannel, Decline(true) to RecomfirmRecordMetrics.
    /// </summary>
    public partial class RecordMetricsPage : Page
    {
        public RecordMetricsPage()
        {
            this.InitializeComponent();
        }
    }
}
