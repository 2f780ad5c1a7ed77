/*
 * Code-behind for the phone-browsing page, which empties the selection of its PhoneItems list each
 * time the page is loaded.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Connect2.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace Connect2.Views
{
    /// <summary>
    /// BrowsePhonePage.xaml 的交互逻辑
    /// </summary>
    public partial class BrowsePhonePage : Page
    {
        public BrowsePhonePage()
        {
            InitializeComponent();
            this.Loaded += BrowsePhonePage_Loaded;
        }

        private void BrowsePhonePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Without this, items picked on an earlier visit would still be selected.
            PhoneItems.SelectedItems.Clear();
        }
    }
}
