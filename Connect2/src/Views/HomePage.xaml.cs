/*
 * The start page; its hyperlink starts a process with the mobile-client value stored in the
 * settings.
 */
namespace Connect2.Views
{
    using Connect2.Properties;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Media3D;
    using System.Windows.Threading;
    using GalaSoft.MvvmLight.Messaging;
    using Util;

    /// <summary>
    /// Interaction logic for HomePage.xaml
    /// </summary>
    public partial class HomePage : Page
    {
        public HomePage()
        {
            this.InitializeComponent();
        }

        private void OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // The settings string is passed unchanged to Process.Start.
            Process.Start(Settings.Default.GetMobileClient);
        }
    }
}
