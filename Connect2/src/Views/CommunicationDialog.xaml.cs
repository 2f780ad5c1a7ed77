/*
 * Shows one or two lines of text with an OK button and, on request, a help link and an alternative
 * illustration. The constructor fills the text and hides the link, the Loaded handler swaps the
 * image, and clicking the link starts a process for the HelpURL setting.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Connect2.Resources.Strings;

namespace Connect2.Views
{
    public partial class CommunicationDialog : Window
    {

        private bool _bShowHintLink = false;

        public CommunicationDialog(string msg1, string msg2 = "", bool bShowHintLink = false)
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(CommunicationDialog_Loaded);
            Tips.Text = msg1;
            // A null or empty msg2 leaves Tips2 with whatever text the XAML gives it.
            if (msg2 != null && msg2.Length > 0)
            {
                Tips2.Text = msg2;
            }
            // Kept in a field because the Loaded handler runs after the constructor has returned.
            _bShowHintLink = bShowHintLink;

            if (!bShowHintLink)
            {
                // Hidden rather than Collapsed, so the link's space stays reserved in the layout.
                hintAndTips.Visibility = Visibility.Hidden;
            }

        }

        void CommunicationDialog_Loaded(object sender, RoutedEventArgs e)
        {
            if (_bShowHintLink)
            {
                illustration.Source = new BitmapImage(new Uri("/Connect2;component/Resources/Images/Dialog/SomethingWentWrong.png", UriKind.Relative));
            }
        }

        private void OnRequestNavigate(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(String.Format(Connect2.Properties.Settings.Default.HelpURL)));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = (bool?)true;
        }
    }
}
