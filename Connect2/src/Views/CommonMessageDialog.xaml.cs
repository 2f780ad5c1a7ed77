/*
 * Shows a message in a window with an OK button; clicking OK sets DialogResult to true, which
 * closes a window opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using Connect2.Resources.Strings;

namespace Connect2.Views
{
    public partial class CommonMessageDialog : Window
    {

        public CommonMessageDialog(string message)
        {
            InitializeComponent();
            title.Text = message;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = (bool?)true;
        }
    }
}
