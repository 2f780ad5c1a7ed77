/*
 * Shows the UpdateTitle resource text, formatted with the application name; OK only closes the
 * window and leaves DialogResult unset.
 */
using Connect2.Resources.Strings;
using System.Windows;
using System.Windows.Controls;

namespace Connect2.Views
{
    public partial class UpdateWindow : Window
    {

        public UpdateWindow()
        {
            InitializeComponent();
            Tips.Text = string.Format(Dialog.UpdateTitle, Common.AppName);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
