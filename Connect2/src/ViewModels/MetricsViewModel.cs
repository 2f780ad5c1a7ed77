/*
 * Records the user's consent to metrics collection in the configuration, turns the metric manager
 * on or off to match, and moves between the consent pages. Withdrawing consent through
 * IsCollelctMetrics sets isSetting, and Accept reads that flag to pick its destination before
 * clearing it. Decline either leads to the reconfirm page or shuts the application down, depending
 * on the command parameter.
 */
using Connect2.Foundation.Metrics;
using Connect2.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows;

namespace Connect2.ViewModels
{
    public class MetricsViewModel : ViewModelBase
    {
        MetricManager metricManager;
        Configuration configuration;
        RelayCommand accept;
        RelayCommand<bool> decline;
        /// <summary>
        /// Stays false until consent is withdrawn through IsCollelctMetrics, and only the next
        /// Accept clears it.
        /// </summary>
        bool isSetting;

        public MetricsViewModel(Configuration configuration, MetricManager metricManager)
        {
            this.metricManager = metricManager;
            this.configuration = configuration;
        }

        public bool IsCollelctMetrics
        {
            get
            {
                return configuration.IsCollelctMetrics;
            }
            set
            {
                configuration.IsCollelctMetrics = value;

                // Withdrawing consent stops reporting and marks the change as coming from settings,
                // so a later Accept returns to About instead of the setup flow.
                if (!configuration.IsCollelctMetrics)
                {
                    metricManager.IsEnabled = false;
                    isSetting = true;
                    NavigationHelper.Navigate(UriBase.GetPage("RecomfirmRecordMetrics"));
                }
            }
        }

        public RelayCommand Accept
        {
            get
            {
                // The command is built on first access and cached, so every binding shares one
                // instance.
                return accept ?? (accept = new RelayCommand(() =>
                    {
                        configuration.IsCollelctMetrics = true;
                        metricManager.IsEnabled = true;
                        // The target page is chosen before isSetting is reset, so the flag affects
                        // this navigation only.
                        NavigationHelper.Navigate(UriBase.GetPage(isSetting ? "About" : "ConfigureChannel"));
                        isSetting = false;
                    }));
            }
        }

        public RelayCommand<bool> Decline
        {
            get
            {
                // A true parameter shows the reconfirm page, and false ends the application at
                // once without changing the configuration.
                return decline ?? (decline = new RelayCommand<bool>((isFirst) =>
                    {
                        if (isFirst)
                        {
                            NavigationHelper.Navigate(UriBase.GetPage("RecomfirmRecordMetrics"));
                        }
                        else
                        {
                            Application.Current.Shutdown();
                        }
                    }));
            }
        }
    }
}
