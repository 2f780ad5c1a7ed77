/*
 * Code-behind for the transfer page, which only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Connect2.Views
{
    /// <summary>
    /// TransferPage.xaml 的交互逻辑
    /// </summary>
    public partial class TransferPage : Page
    {
        public TransferPage()
        {
            InitializeComponent();
        }
    }
}
