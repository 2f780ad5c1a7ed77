/*
 * Code-behind for the QR-code scanning page: one hyperlink opens the mobile-client address stored
 * in settings, and another forwards a click to the ShowQR button.
 */
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Connect2.ViewModels;
using System.Windows;
using Connect2.Properties;
using System.Diagnostics;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace Connect2.Views
{
    /// <summary>
    /// ScanQRCodePage.xaml 的交互逻辑
    /// </summary>
    public partial class ScanQRCodePage : Page
    {
        public ScanQRCodePage()
        {
            InitializeComponent();
        }

        private void OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            Process.Start(Settings.Default.GetMobileClient);
        }

        private void OnQRHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // Raising Button.ClickEvent on ShowQR runs the handlers attached to that button's
            // Click event without a real press.
            RoutedEventArgs args = new RoutedEventArgs(Button.ClickEvent);
            ShowQR.RaiseEvent(args);
        }
    }
}
