using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Strings = Connect2.Resources.Strings;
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
            this.Unloaded += BrowsePhonePage_Unloaded;
        }

        private void BrowsePhonePage_Unloaded(object sender, RoutedEventArgs e)
        {
            // This pairs with the Register call in Loaded. Without it, each reload would add
            // another handler and the warning would show more than once.
            Messenger.Default.Unregister<string>(this, "NoEnoughFreeSpace");
        }

        private void BrowsePhonePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Clear any selection left from an earlier visit so the list starts with nothing
            // selected.
            PhoneItems.SelectedItems.Clear();
            
            //在复制文件的时候,检测未知路径空间不足,留给用户相应发提示
            Messenger.Default.Register<string>(this, "NoEnoughFreeSpace", diskName =>
            {        
               // The message may come from the copy worker off the UI thread, so the dialog is
               // built and shown on the dispatcher.
               DispatcherHelper.CheckBeginInvokeOnUI(() =>
               {
                CommonMessageDialog dialog =
                    new CommonMessageDialog(string.Format(Strings.Dialog.NoEnoughSpace, diskName))
                    {
                        Owner = Parent as Window
                    };
                dialog.ShowDialog();
               });              
            });
        }
    }
}
