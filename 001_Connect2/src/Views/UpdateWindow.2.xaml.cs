using Connect2.Resources.Strings;
using System.Windows;

namespace Connect2.Views
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            this.InitializeComponent();
            // The resource string is used as a format pattern, with the app name as its only
            // argument.
            this.Tips.Text = string.Format(Dialog.UpdateTitle, Common.AppName);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
