using Connect2.Util;
using CommonServiceLocator;
namespace Connect2.ViewModels
{
	/// <summary>
	/// Every getter queries the service locator on each read. Whether the same instance comes back
	/// depends on the container registration.
	/// </summary>
	public class ViewModelLocator
	{
		public ViewModelLocator()
		{
		}

		public NavigationViewModel Navigation
		{
			get
			{
				return ServiceLocator.Current.GetInstance<NavigationViewModel>();
			}
		}

		public MetricsViewModel Metrics
		{
			get
			{
				return ServiceLocator.Current.GetInstance<MetricsViewModel>();
			}
		}

		public SettingViewModel Setting
		{
			get
			{
				return ServiceLocator.Current.GetInstance<SettingViewModel>();
			}
		}

		public DiscoverViewModel Discover
		{
			get
			{
				return ServiceLocator.Current.GetInstance<DiscoverViewModel>();
			}
		}

		public ConnectionViewModel Connection
		{
			get
			{
				return ServiceLocator.Current.GetInstance<ConnectionViewModel>();
			}
		}
	}
}
