/*
 * Confirmation window for ending a connection, whose title depends on the device type; OK closes
 * it with DialogResult true and Cancel with false.
 */
using Connect2.Models.Core;
using Strings = Connect2.Resources.Strings;
using System.Windows;
using System.Windows.Controls;

namespace Connect2.Views
{
    /// <summary>
    /// DisconnectedDialog.xaml 的交互逻辑
    /// </summary>
    public partial class DisconnectedDialog : Window
    {
        public DisconnectedDialog(DeviceType type)
        {
            InitializeComponent();
            // Mobile devices get the unpair title, and every other type gets the disconnect title.
            title.Text = type == DeviceType.Mobile ? Strings.Dialog.UnpairTitle : Strings.Dialog.DisconncetTitle;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
