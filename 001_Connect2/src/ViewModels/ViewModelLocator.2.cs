using Microsoft.Practices.ServiceLocation;
namespace Connect2.ViewModels
{
    /// <summary>
    /// Each getter asks the service locator again on every read. Whether callers share one instance
    /// depends on how the types are registered.
    /// </summary>
    public class ViewModelLocator
    {
        public MenusViewModel Menus { get { return ServiceLocator.Current.GetInstance<MenusViewModel>(); } }
        public MetricsViewModel Metrics { get { return ServiceLocator.Current.GetInstance<MetricsViewModel>(); } }
        public SettingViewModel Setting { get { return ServiceLocator.Current.GetInstance<SettingViewModel>(); } }
        public DiscoverViewModel Discover { get { return ServiceLocator.Current.GetInstance<DiscoverViewModel>(); } }
        public ConnectionViewModel Connection { get { return ServiceLocator.Current.GetInstance<ConnectionViewModel>(); } }
    }
}
