namespace Connect2.Views
{
    using Connect2.Properties;
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Interaction logic for CommunicationDialog.xaml
    /// </summary>
    public partial class CommunicationDialog : Window
    {
        private bool _bShowHintLink;

        public CommunicationDialog(string msg1, string msg2 = "", bool bShowHintLink = false)
        {
            this.InitializeComponent();

            this.Loaded += new RoutedEventHandler(this.CommunicationDialog_Loaded);

            this.Tips.Text = msg1;
            // Tips2 keeps its XAML text when msg2 is null or empty; only a non-empty second
            // message replaces it.
            if (msg2 != null && msg2.Length > 0)
            {
                this.Tips2.Text = msg2;
            }

            this._bShowHintLink = bShowHintLink;
            if (!bShowHintLink)
            {
                // Hidden rather than Collapsed, so the link row still keeps its space in the
                // layout.
                this.hintAndTips.Visibility = Visibility.Hidden;
            }
        }

        private void CommunicationDialog_Loaded(object sender, RoutedEventArgs e)
        {
            if (this._bShowHintLink)
            {
                // The illustration gets a source only in hint mode; otherwise the Image stays
                // empty.
                this.illustration.Source = new BitmapImage(new Uri("/Connect2;component/Resources/Images/Dialog/SomethingWentWrong.png", UriKind.Relative));
            }
        }

        private void OnRequestNavigate(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(string.Format(Settings.Default.HelpURL)));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
