using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Connect2.Resources;
using Connect2.ViewModels;
using GalaSoft.MvvmLight.Threading;
using Connect2.Models.Core;
using System.Windows.Controls.Primitives;

namespace Connect2.Views
{
    /// <summary>
    /// AutoSyncPage.xaml 的交互逻辑
    /// </summary>
    public partial class AutoSyncPage : Page
    {
        /// <summary>
        /// The constructor only loads the XAML; this page has no handlers of its own.
        /// </summary>
        public AutoSyncPage()
        {
            InitializeComponent();
        }
    }
}
