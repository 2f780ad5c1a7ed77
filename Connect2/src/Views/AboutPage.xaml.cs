/*
 * Shows the application name and version on the about page and opens the license link in an
 * external process. The version text is filled once, in the constructor, from the configuration
 * found through the service locator.
 */
namespace Connect2.Views
{
    using Connect2.Properties;
    using Connect2.Resources.Strings;
    using Connect2.Util;
    using CommonServiceLocator;
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for AboutPage.xaml
    /// </summary>
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            this.InitializeComponent();

            this.Version.Text = string.Format(About.Version, Common.AppName, ServiceLocator.Current.GetInstance<Configuration>()?.Version.ToString(4));
        }

        private void LicenseNavigate(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(Connect2.Properties.Settings.Default.LicenseURL));
            // Marking the event handled stops it from routing further up the tree.
            e.Handled = true;
        }
    }
}
