/*
 * Runs the metrics-consent pages: the collection flag lives in the shared Configuration, and
 * navigation happens by sending a page URI on the "NavigationToken" channel of the MVVM Light
 * messenger. Switching the flag off through the property sets isSetting and opens the reconfirm
 * page. Accept then switches collection back on and returns to About when isSetting is set, or
 * goes on to ConfigureChannel when it is not. Decline either moves to the reconfirm page or shuts
 * the application down.
 */
using System;
using System.Windows;
using Connect2.Foundation.Metrics;
using Connect2.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CommonServiceLocator;

namespace Connect2.ViewModels
{
    public class MetricsViewModel : ViewModelBase
    {
        public MetricsViewModel(Configuration configuration)
        {
            this.configuration = configuration;
        }

        #region declaration

        private Configuration configuration;
        private RelayCommand accept;
        private RelayCommand<bool> decline;
        /// <summary>
        /// Set when the property turns collection off, read and cleared by Accept to choose the
        /// page that comes next.
        /// </summary>
        private bool isSetting;
        /// <summary>
        /// 是否收集错误和性能信息
        /// </summary>
        public bool IsCollelctMetrics
        {
            get
            {
                return configuration.IsCollelctMetrics;
            }
            set
            {
                configuration.IsCollelctMetrics = value;

                // Only a false value navigates, and it does so on each such assignment, even when
                // the flag was already false; a true value is just stored.
                if (!configuration.IsCollelctMetrics)
                {
                    isSetting = true;
                    // The format yields
                    // "/Connect2;component/Views/Pages/RecomfirmRecordMetricsPage.xaml", a
                    // relative pack-style page URI.
                    MessengerInstance.Send<Uri>(new Uri(string.Format("/{0};component/Views/Pages/{1}Page.xaml", "Connect2", "RecomfirmRecordMetrics"), UriKind.RelativeOrAbsolute), "NavigationToken");
                }
            }
        }
        public RelayCommand Accept
        {
            get
            {
                // Created on first read and cached, so every binding gets the same command
                // instance.
                return accept
                    ?? (accept = new RelayCommand(
                        () =>
                        {
                            configuration.IsCollelctMetrics = true;
                            // Turns on the MetricManager from the service locator as well as the
                            // stored setting; the property setter changes only the setting.
                            ServiceLocator.Current.GetInstance<MetricManager>().IsEnabled = true;
                            MessengerInstance.Send<Uri>(new Uri(string.Format("/{0};component/Views/Pages/{1}Page.xaml", "Connect2",
                                    isSetting ? "About" : "ConfigureChannel"), UriKind.RelativeOrAbsolute),
                                "NavigationToken");

                            // Cleared after navigating, so the next Accept goes to
                            // ConfigureChannel unless the property switches collection off again.
                            isSetting = false;
                        }));
            }
        }

        public RelayCommand<bool> Decline
        {
            get
            {
                return decline
                    ?? (decline = new RelayCommand<bool>(
                        (isFirst) =>
                        {
                            // isFirst is the command parameter: true shows the reconfirm page,
                            // false ends the application.
                            if (isFirst)
                            {
                                MessengerInstance.Send<Uri>(new Uri(string.Format("/{0};component/Views/Pages/{1}Page.xaml", "Connect2",
                                        "RecomfirmRecordMetrics"), UriKind.RelativeOrAbsolute),
                                    "NavigationToken");
                            }
                            else
                            {
                                Application.Current.Shutdown();
                            }
                        }));
            }
        }
        #endregion
    }
}
