/*
 * The settings page. On load it runs the settings view model's Load command, and it lets the user
 * pick a folder location. It can go back in two ways: plainly, or after reloading the
 * configuration so that unsaved edits are thrown away.
 */
namespace Connect2.Views
{
    using Connect2.Properties;
    using Connect2.Resources.Strings;
    using Connect2.Util;
    using GalaSoft.MvvmLight.Ioc;
    using CommonServiceLocator;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using Connect2.Views.Controls;

    /// <summary>
    /// Interaction logic for SettingPage.xaml
    /// </summary>
    public partial class SettingPage : Page
    {
        public SettingPage()
        {
            this.InitializeComponent();
            // Lists the trusted phones.
            this.Loaded += (sender, e) => ServiceLocator.Current.GetInstance<Connect2.ViewModels.SettingViewModel>().Load.Execute(null);
        }

        private void ChangeButton(object sender, RoutedEventArgs e)
        {
            // The using block disposes the folder dialog even if showing it throws.
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    // The location box changes only when the user confirms with OK, and forward
                    // slashes become backslashes, so a path like C:/Data is written as C:\Data.
                    this.location.Text = folderBrowserDialog.SelectedPath.Replace("/", "\\");
                }
            }
        }

        private void GoBack(object sender, RoutedEventArgs e)
        {
            Connect2Window con = this.Parent as Connect2Window;
            // If the page is not hosted directly in a Connect2Window, nothing happens.
            con?.Back();
        }

        private void GoBackWithClean(object sender, RoutedEventArgs e)
        {
            // back to last page without trigger save function.
            ServiceLocator.Current.GetInstance<Configuration>().Reload();
            // The reload has to finish before navigating, so that the previous page sees the
            // stored values and not the edited ones.
            this.GoBack(sender, e);
        }
    }
}
