using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Connect2.Resources;
using Connect2.ViewModels;
using CommonServiceLocator;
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
        /// Shows the stored sync setting of the connected phone.
        /// </summary>
        public AutoSyncPage()
        {
            InitializeComponent();
            this.Loaded += (sender, e) => ServiceLocator.Current.GetInstance<ConnectionViewModel>().LoadSyncSetting.Execute(null);
        }
    }
}
