namespace Connect2
{
    using CommandLine;
    using CommonServiceLocator;
    using Connect2.Util;
    using Connect2.ViewModels;
    using Connect2.Views;
    using GalaSoft.MvvmLight.Ioc;
    using GalaSoft.MvvmLight.Threading;
    using System.Windows;

    /// <summary>
    /// Interaction logic for App.xaml: reads the command line, sets up logging and the dispatcher,
    /// creates the view models that listen from their constructors and shows the main window.
    /// </summary>
    public partial class App : Application
    {
        public LaunchOptions Options { get; private set; } = new LaunchOptions();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Log.InitializeLogConfiguration();
            DispatcherHelper.Initialize();

            // Unknown arguments leave the defaults in place.
            Parser.Default.ParseArguments<LaunchOptions>(e.Args).WithParsed(options => this.Options = options);

            // WPF creates the Locator resource of App.xaml on its first lookup, and its static
            // constructor registers the model; these two hook the peer requests and the
            // connection-state messages as soon as they exist.
            this.FindResource("Locator");
            ServiceLocator.Current.GetInstance<ConnectionViewModel>();
            ServiceLocator.Current.GetInstance<NavigationViewModel>();

            // MainWindow hides itself with --silent.
            MainWindow window = new MainWindow();
            if (!this.Options.IsSilent)
            {
                window.Show();
            }

            // Metrics consent comes first; with it given, the network check.
            window.Navigate(UriBase.GetPage(ServiceLocator.Current.GetInstance<Configuration>().IsCollelctMetrics ? "ConfigureChannel" : "RecordMetrics"));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Stops discovery and the hotspot, and drops the view models' message registrations.
            if (SimpleIoc.Default.ContainsCreated<DiscoverViewModel>())
            {
                ServiceLocator.Current.GetInstance<DiscoverViewModel>().Cleanup();
            }
            ServiceLocator.Current.GetInstance<NavigationViewModel>().Cleanup();
            ServiceLocator.Current.GetInstance<ConnectionViewModel>().Cleanup();
            base.OnExit(e);
        }
    }
}
